using System.Collections.Generic;
using System.Net;

namespace lib.ecl4.connect.Models {
    /// <summary>
    /// Hands out addresses upwards from the first, one a client MAC; a MAC that already has one
    /// gets the same again.
    /// </summary>
    public class DhcpPool {
        private readonly Dictionary<string, IPAddress> _leases = new Dictionary<string, IPAddress>();
        private IPAddress _next;

        public DhcpPool(IPAddress first) {
            _next = first;
        }

        public IPAddress GetAddress(string mac) {
            lock (_leases) {
                if (!_leases.TryGetValue(mac, out var ip)) {
                    _leases[mac] = ip = _next;
                    var bytes = _next.GetAddressBytes();
                    for (var i = bytes.Length - 1; i >= 0 && ++bytes[i] == 0; i--) { }
                    _next = new IPAddress(bytes);
                }
                return ip;
            }
        }
    }
}
