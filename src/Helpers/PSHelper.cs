/*
 * Runs Windows network cmdlets through an in-process PowerShell instance to read connection
 * profiles into NetworkAdapter objects, change a profile's category and add an IP address. Each
 * call creates and disposes its own PowerShell instance, so calls share no state.
 */
using lib.ecl4.connect.Enums;
using lib.ecl4.connect.Models;
using System.Linq;
using System.Management.Automation;

namespace ecl4.connect.Helpers {
    static class PSHelper {
        /// <summary>
        /// Maps each profile's InstanceID, InterfaceAlias and NetworkCategory into a
        /// NetworkAdapter; the category text goes through Enum.Parse, so it must equal a
        /// NetworkCategory member name.
        /// </summary>
        public static NetworkAdapter[] GetNetworkFWAdapters() {
            using (var ps = PowerShell.Create())
                return ps.AddCommand("Get-NetConnectionProfile")
                .Invoke().Where(r => r != null).Select(r => new NetworkAdapter() {
                    Id = r.Properties["InstanceID"].Value.ToString(),
                    InterfaceName = r.Properties["InterfaceAlias"].Value.ToString(),
                    NetworkCategory = (NetworkCategory)System.Enum.Parse(typeof(NetworkCategory), r.Properties["NetworkCategory"].Value.ToString())
                }).ToArray();
        }

        public static void SetNetworkCategory(string alias, NetworkCategory category) {
            using (var ps = PowerShell.Create()) {
                ps.AddCommand("Set-NetConnectionProfile")
                .AddParameter("InterfaceAlias", alias)
                .AddParameter("NetworkCategory", category.ToString())
                .Invoke();
                // A cmdlet's non-terminating error does not throw from Invoke; it is thrown here
                // so the caller sees the failure.
                if (ps.Streams.Error.Count > 0)
                    throw ps.Streams.Error[0].Exception;
            }
        }

        internal static void TryAddIP(string alias, string ip, string mask = "24") {
            using (var ps = PowerShell.Create()) {
                ps.AddCommand("New-NetIPAddress")
                .AddParameter("InterfaceAlias", alias)
                .AddParameter("PrefixLength", mask)
                .AddParameter("IPAddress", ip).Invoke();
                // Thrown so that the caller's netsh fallback runs.
                if (ps.Streams.Error.Count > 0)
                    throw ps.Streams.Error[0].Exception;
            }
        }
    }
}
