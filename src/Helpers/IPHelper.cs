/*
 * Adds an offset to an IPv4 address by treating its four bytes as one unsigned number, for both
 * string and IPAddress forms.
 */
using System;
using System.Linq;
using System.Net;

namespace ecl4.connect.Helpers {
    class IPHelper {

        internal static string GetNextIpAddress(string ipAddress, uint increment) {
            return string.Join(".", BitConverter.GetBytes(BitConverter.ToUInt32(IPAddress.Parse(ipAddress)
                                   .GetAddressBytes().Reverse().ToArray(), 0) + increment).Reverse());
        }
        internal static IPAddress GetNextIpAddress(IPAddress ipAddress, uint increment) {
            return IPAddress.Parse(string.Join(".", BitConverter.GetBytes(BitConverter.ToUInt32(ipAddress
                                   .GetAddressBytes().Reverse().ToArray(), 0) + increment).Reverse()));
        }
    }
}
