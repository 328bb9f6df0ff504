/*
 * Holds one process-wide logger factory, set through the chainable Set, and builds each controller
 * with its own typed logger. Set must be called before GetEcl4Controller, since the logger factory
 * starts out null.
 */
using lib.ecl4.connect.Interfaces;
using lib.ecl4.connect.Services;
using Microsoft.Extensions.Logging;

namespace lib.ecl4.connect.Devices {
    public class ECL4Factory {
        public static ECL4Factory Instance { get; } = new ECL4Factory();

        private ILoggerFactory _loggerFactory;

        private ECL4Factory() { }

        public ECL4Factory Set(ILoggerFactory loggerFactory) {
            _loggerFactory = loggerFactory;
            return this;
        }

        public IEcl4Controller GetEcl4Controller() {
            return new Ecl4Controller(_loggerFactory.CreateLogger<Ecl4Controller>());
        }
    }
}
