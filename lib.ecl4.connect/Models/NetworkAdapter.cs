using lib.ecl4.connect.Enums;

namespace lib.ecl4.connect.Models {
    public class NetworkAdapter {
        /// <summary>
        /// NetworkInterface.Id, which Get-NetConnectionProfile reports as InstanceID.
        /// </summary>
        public string Id { get; set; }
        public string InterfaceName { get; set; }
        public string AdapterName { get; set; }
        public NetworkCategory NetworkCategory { get; set; }
    }
}
