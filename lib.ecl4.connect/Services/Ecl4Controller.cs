/*
 * A poll of the operating system's interfaces turns the differences between snapshots into up and
 * down events for adapters and IPv4 addresses. DHCP servers and ECL4 searches are started on
 * demand for a single address and forward their callbacks as controller events tagged with that
 * NetworkAddress. Snapshots are replaced whole, so GetNetworkAddresses reads the latest finished
 * poll without a lock. Running servers and searches sit in dictionaries keyed by the address text,
 * each guarded by its own lock.
 */
using lib.ecl4.connect.Delegates;
using lib.ecl4.connect.Devices;
using lib.ecl4.connect.Interfaces;
using lib.ecl4.connect.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace lib.ecl4.connect.Services {
    public class Ecl4Controller : IEcl4Controller {
        public event NetworkAdapterHandler UpAdapter;
        public event NetworkAdapterHandler DownAdapter;
        public event NetworkAddressHandler UpIPAddress;
        public event NetworkAddressHandler DownIPAddress;
        public event DeviceHandler UpDevice;
        public event DeviceHandler DownDevice;
        public event AssignedIPHandler AssignedIP;

        private readonly ILogger _logger;
        /// <summary>
        /// This is the latest adapter snapshot, keyed by NetworkInterface.Id. It is only ever
        /// replaced, never changed in place.
        /// </summary>
        private Dictionary<string, NetworkAdapter> _adapters = new Dictionary<string, NetworkAdapter>();
        private Dictionary<string, NetworkAddress> _addresses = new Dictionary<string, NetworkAddress>();
        private readonly Dictionary<string, DhcpServer> _dhcpServers = new Dictionary<string, DhcpServer>();
        private readonly Dictionary<string, Ecl4Search> _searches = new Dictionary<string, Ecl4Search>();

        public Ecl4Controller(ILogger logger) {
            _logger = logger;
        }

        /// <summary>
        /// Polls the adapters every second on a background thread, since change events are not
        /// raised everywhere (mono misses secondary addresses).
        /// </summary>
        public void StartNetworkDiscovery() {
            // The first poll runs on the caller's thread, so events for what is present now are
            // raised before this method returns.
            Poll();
            // The loop never ends; IsBackground keeps it from holding the process open.
            new Thread(() => {
                while (true) {
                    Thread.Sleep(1000);
                    Poll();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Poll builds fresh snapshots, swaps them in, then raises the differences. The first poll
        /// compares against empty dictionaries, so everything present is raised up.
        /// </summary>
        private void Poll() {
            try {
                var adapters = new Dictionary<string, NetworkAdapter>();
                var addresses = new Dictionary<string, NetworkAddress>();
                // Mono reports lo as Unknown, so only Down counts as down.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus != OperationalStatus.Down)) {
                    // NetworkCategory keeps its default here.
                    adapters[ni.Id] = new NetworkAdapter { Id = ni.Id, InterfaceName = ni.Name, AdapterName = ni.Description };
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
                        addresses[ni.Id + "/" + ua.Address] = new NetworkAddress { Address = ua.Address, InterfaceId = ni.Id };
                }
                // New snapshots are swapped in before events are raised, so a handler that calls
                // GetNetworkAddresses already sees the new state.
                var oldAdapters = _adapters;
                var oldAddresses = _addresses;
                _adapters = adapters;
                _addresses = addresses;
                // Addresses go down before their adapter, and come up after it.
                foreach (var na in Missing(oldAddresses, addresses)) DownIPAddress?.Invoke(na);
                foreach (var na in Missing(oldAdapters, adapters)) DownAdapter?.Invoke(na);
                foreach (var na in Missing(adapters, oldAdapters)) UpAdapter?.Invoke(na);
                foreach (var na in Missing(addresses, oldAddresses)) UpIPAddress?.Invoke(na);
            }
            catch (Exception ex) {
                // If listing the interfaces fails, the old snapshots stay in place, and the next
                // poll compares against them again.
                _logger.LogError(ex, "Network poll error");
            }
        }

        /// <summary>
        /// Returns the values whose keys are absent from other: Missing(old, new) gives what went
        /// away, and Missing(new, old) gives what came.
        /// </summary>
        private static List<T> Missing<T>(Dictionary<string, T> from, Dictionary<string, T> other) {
            return from.Where(p => !other.ContainsKey(p.Key)).Select(p => p.Value).ToList();
        }

        public NetworkAddress[] GetNetworkAddresses() {
            return _addresses.Values.ToArray();
        }

        public void StartDhcp(NetworkAddress na, DhcpPool pool) {
            // The AssignedIP event gets the NetworkAddress the server runs on, added to the
            // server's (ip, mac).
            StartOnce(_dhcpServers, na, "DHCP", () => new DhcpServer(na.Address, pool, (ip, mac) => AssignedIP?.Invoke(na, ip, mac), _logger));
        }

        public void StartEcl4Discovery(NetworkAddress na) {
            StartOnce(_searches, na, "ECL4 search", () => new Ecl4Search(na.Address, (ip, type) => UpDevice?.Invoke(na, ip, type),
                (ip, type) => DownDevice?.Invoke(na, ip, type), _logger));
        }

        /// <summary>
        /// One of each an address: a second start for the same address changes nothing.
        /// </summary>
        private void StartOnce<T>(Dictionary<string, T> running, NetworkAddress na, string what, Func<T> start) {
            // Locking the dictionary itself also serializes search starts with StopEcl4Discovery.
            lock (running) {
                // Only the address counts, not InterfaceId.
                var key = na.Address.ToString();
                if (running.ContainsKey(key))
                    return;
                try {
                    // If start throws, for example because the port is already bound, nothing is
                    // stored, so a later call can try again.
                    running[key] = start();
                    _logger.LogInformation("{0} started on {1}", what, na.Address);
                }
                catch (Exception ex) {
                    _logger.LogError(ex, what + " start error on " + na.Address);
                }
            }
        }

        public void StopEcl4Discovery(NetworkAddress na) {
            lock (_searches) {
                var key = na.Address.ToString();
                if (_searches.TryGetValue(key, out var search)) {
                    // Stop closes the search socket; removing the entry lets a later start create
                    // a new search.
                    search.Stop();
                    _searches.Remove(key);
                    _logger.LogInformation("ECL4 search stopped on {0}", na.Address);
                }
            }
        }

        public bool IsNormUI(IPAddress ip) {
            try {
                var request = WebRequest.CreateHttp("http://" + ip + "/");
                // Three seconds for the response.
                request.Timeout = 3000;
                // GetResponse throws a WebException for error statuses such as 500, so those end
                // up in the catch and return false.
                using (var response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK;
            }
            catch (Exception ex) {
                _logger.LogWarning("UI of {0} does not answer: {1}", ip, ex.Message);
                return false;
            }
        }
    }
}
