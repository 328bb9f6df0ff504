/*
 * Holds one IPv4 address of an adapter, with InterfaceId holding that adapter's Id.
 */
using System.Net;

namespace lib.ecl4.connect.Models {
    public class NetworkAddress {
        public IPAddress Address { get; set; }
        public string InterfaceId { get; set; }
    }
}
