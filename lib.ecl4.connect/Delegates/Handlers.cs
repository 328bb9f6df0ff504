/*
 * Delegate types for the controller's events; each one carries the NetworkAdapter or
 * NetworkAddress that the event concerns.
 */
using lib.ecl4.connect.Models;
using System.Net;

namespace lib.ecl4.connect.Delegates {
    public delegate void NetworkAdapterHandler(NetworkAdapter na);
    public delegate void NetworkAddressHandler(NetworkAddress na);
    public delegate void DeviceHandler(NetworkAddress na, IPAddress ip, string type);
    public delegate void AssignedIPHandler(NetworkAddress na, string ip, string macId);
}
