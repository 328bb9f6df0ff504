using lib.ecl4.connect.Delegates;
using lib.ecl4.connect.Models;
using System.Net;

namespace lib.ecl4.connect.Interfaces {
    public interface IEcl4Controller {
        event NetworkAdapterHandler UpAdapter;
        event NetworkAdapterHandler DownAdapter;
        event NetworkAddressHandler UpIPAddress;
        event NetworkAddressHandler DownIPAddress;
        event DeviceHandler UpDevice;
        event DeviceHandler DownDevice;
        event AssignedIPHandler AssignedIP;

        /// <summary>
        /// Raises the adapters and IPv4 addresses that are up now, then those that come and go.
        /// </summary>
        void StartNetworkDiscovery();
        NetworkAddress[] GetNetworkAddresses();
        void StartDhcp(NetworkAddress na, DhcpPool pool);
        void StartEcl4Discovery(NetworkAddress na);
        void StopEcl4Discovery(NetworkAddress na);
        /// <summary>
        /// True when the device's web UI, http://ip/, answers 200 in time.
        /// </summary>
        bool IsNormUI(IPAddress ip);
    }
}
