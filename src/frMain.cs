/*
 * Runs a hidden tray form that reacts to network events from the controller. The constructor gets
 * the controller through the shared logger factory, subscribes to its adapter, address, device and
 * assignment events, starts network discovery and listens on loopback UDP port 54321. When an
 * adapter named like "RNDIS Gadget" comes up, a Public profile on it is made Private and the
 * configured IpRNDIS address is added. When that address then appears, a DHCP pool and device
 * discovery start on it. A device passing IsNormUI is opened in a browser; otherwise an error
 * balloon is shown.
 */
using ecl4.connect.Helpers;
using lib.ecl4.connect.Delegates;
using lib.ecl4.connect.Devices;
using lib.ecl4.connect.Enums;
using lib.ecl4.connect.Interfaces;
using lib.ecl4.connect.Models;
using lib.ecl4.connect.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace ecl4.connect {
    public partial class frMain : Form {
        private ECL4Factory _factory;
        private IEcl4Controller _controller;
        /// <summary>
        /// Set by the tray menu toggle; while true, every address that comes up also starts device
        /// discovery.
        /// </summary>
        private bool _netScan;

        /// <summary>
        /// Read once at construction and compared as a string with each new address.
        /// </summary>
        private readonly string IpRNDIS = Properties.Settings.Default.IpRNDIS;

        private ServiceProvider _sp;
        private ILogger _logger;

        private readonly static IPAddress LOOPBACK = IPAddress.Parse("127.0.0.1");
        /// <summary>
        /// Bound at construction to the loopback port that Program.SendMsg targets, so a second
        /// launch can post its message to this instance.
        /// </summary>
        private UdpClient _loopUdp = new UdpClient(new IPEndPoint(LOOPBACK, 54321));

        public frMain(ServiceProvider sp) {
            _sp = sp;
            _logger = _sp.GetService<ILoggerFactory>().CreateLogger(GetType());

            InitializeComponent();
            InitBL();
        }
        ~frMain() {
            niTray?.Dispose();
        }
        private void frMain_Resize(object sender, EventArgs e) {
            if (WindowState.Equals(FormWindowState.Minimized)) {
                Hide();
                niTray.Visible = true;
            }
        }
        private void miExit_Click(object sender, EventArgs e) {
            niTray.Visible = false;
            Close();
        }

        private void frMain_Load(object sender, EventArgs e) {
            niTray.Visible = true;
            // Hide is deferred through BeginInvoke so it runs after Load returns, leaving only the
            // tray icon visible.
            BeginInvoke((Action)Hide);
        }

        private void InitBL() {
            _factory = ECL4Factory.Instance.Set(_sp.GetService<ILoggerFactory>());
            _controller = _factory.GetEcl4Controller();

            _controller.UpAdapter += TryUpNetAdapter;
            _controller.DownAdapter += DownNetAdapter;

            _controller.UpIPAddress += UpIPAddress;
            _controller.DownIPAddress += DownIPAddress;

            _controller.UpDevice += UpDevice;
            _controller.DownDevice += DownDevice;

            _controller.AssignedIP += AssignedIP;

            _controller.StartNetworkDiscovery();

            _loopUdp.BeginReceive(new AsyncCallback(OnUdpData), _loopUdp);
        }

        private void OnUdpData(IAsyncResult result) {
            var socket = result.AsyncState as UdpClient;

            var source = new IPEndPoint(0, 0);
            var message = socket.EndReceive(result, ref source);
            if (source.Address.Equals(LOOPBACK)) {
                NotifyInfo(Encoding.UTF8.GetString(message));
            }

            // Re-arming after each datagram keeps the listener receiving later messages.
            socket.BeginReceive(new AsyncCallback(OnUdpData), socket);
        }

        private void AssignedIP(NetworkAddress na, string ipAdd, string macId) {
            _logger.LogInformation("Assigned ip {0} [selfIP {1}] for device {2}", ipAdd, na.Address, macId);
        }

        private void UpDevice(NetworkAddress na, IPAddress foundIP, string type) {
            _logger.LogInformation("Device up {0}: {1}[{2}]", type, foundIP, na.Address);
            if (_controller.IsNormUI(foundIP)) {
                StartBrowser(foundIP);
            }
            else {
                NotifyError(Notifications.Error.Code1);
            }
        }
        /// <summary>
        /// Tries the two named browsers in order among subkeys of the HKLM StartMenuInternet key;
        /// if neither matches, the bare URL is passed to Process.Start.
        /// </summary>
        private static void StartBrowser(IPAddress foundIP) {
            var browsers = new string[] { "Chrome", "Edge" };
            var browserRegPath = @"SOFTWARE\Clients\StartMenuInternet";
            string[] browserList;
            using (var key = Registry.LocalMachine.OpenSubKey(browserRegPath))
                browserList = key.GetSubKeyNames();
            foreach (var br in browsers) {
                if (StartInBrowser(foundIP, browserRegPath, browserList, br))
                    return;
            }
            Process.Start("http://" + foundIP.ToString())?.Dispose();
        }
        private static bool StartInBrowser(IPAddress foundIP, string regPath, string[] browsers, string name) {
            var path = @"shell\open\command";
            // Case-sensitive substring test on subkey names; the first match wins.
            var brw = browsers.FirstOrDefault(f => f.Contains(name));
            if (brw == null)
                return false;
            regPath = System.IO.Path.Combine(regPath, brw, path);
            string br;
            using (var key = Registry.LocalMachine.OpenSubKey(regPath))
                br = key.GetValue(null).ToString();
            Process.Start(br, "http://" + foundIP.ToString())?.Dispose();
            return true;
        }

        /// <summary>
        /// BeginInvoke moves the balloon onto the UI thread, since the UDP callback runs off it.
        /// </summary>
        private void NotifyInfo(string message) {
            BeginInvoke((Action)(() => niTray.ShowBalloonTip(15000, "Информация", message, ToolTipIcon.Info)));
        }
        private void NotifyError(string message) {
            _logger.LogError(message);
            BeginInvoke((Action)(() => niTray.ShowBalloonTip(15000, "Ошибка", message, ToolTipIcon.Error)));
        }

        private void DownDevice(NetworkAddress na, IPAddress lostIP, string type) {
            _logger.LogInformation("Device down {0}[{1}]", lostIP, na.Address);
        }

        private void UpIPAddress(NetworkAddress na) {
            _logger.LogInformation("IP up {0}: {1}", na.Address, na.InterfaceId);
            if (_netScan)
                _controller.StartEcl4Discovery(na);
            // Only the address equal to IpRNDIS gets a DHCP pool and unconditional discovery;
            // other addresses are scanned only while _netScan is on.
            if (na.Address.ToString() != IpRNDIS)
                return;

            _logger.LogInformation("IP hook {0}: {1}", na.Address, na.InterfaceId);
            var dhcpPool = new DhcpPool(IPHelper.GetNextIpAddress(na.Address, 1));
            _controller.StartDhcp(na, dhcpPool);
            _controller.StartEcl4Discovery(na);
        }

        private void DownIPAddress(NetworkAddress na) {
            _logger.LogInformation("IP down {0}: {1}", na.Address, na.InterfaceId);
        }

        /// <summary>
        /// Catches everything, so a failure on one adapter is logged and never propagates back into
        /// the controller's event.
        /// </summary>
        private void TryUpNetAdapter(NetworkAdapter na) {
            try {
                UpNetAdapter(na);
            }
            catch (Exception ex) {
                _logger.LogError(ex, "TryUpNetAdapter error " + na.InterfaceName);
            }
        }
        private void UpNetAdapter(NetworkAdapter na) {
            _logger.LogInformation("Adapter up {0}: {1}", na.AdapterName, na.InterfaceName);
            if (na.AdapterName.Contains("RNDIS Gadget")) {
                _logger.LogInformation("Adapter is RNDIS");
                // The category is changed before the address is added; if the change fails, it is
                // logged and the address is still added.
                TrySetPrivateIfNeed(na);
                _logger.LogInformation("Try set ip " + IpRNDIS + " for " + na.InterfaceName);
                TryAddIP(na, IpRNDIS);

                _logger.LogInformation("Adapter sets");
            }
        }
        private void DownNetAdapter(NetworkAdapter na) {
            _logger.LogInformation("Adapter down {0}: {1}", na.AdapterName, na.InterfaceName);
        }

        private void TrySetPrivateIfNeed(NetworkAdapter na) {
            try {
                SetPrivateIfNeed(na);
            }
            catch (Exception ex) {
                _logger.LogError(ex, "SetPrivateIfNeed error:");
            }
        }
        private void SetPrivateIfNeed(NetworkAdapter na) {
            var adapter = PSHelper.GetNetworkFWAdapters().Where(w => w.Id == na.Id).FirstOrDefault();

            if (adapter == null)
                return;

            // Only Public profiles change; an adapter with no matching profile is skipped
            // entirely.
            if (adapter.NetworkCategory == NetworkCategory.Public)
                PSHelper.SetNetworkCategory(na.InterfaceName, NetworkCategory.Private);

            // Profiles are read again so the log shows the category in effect after the change.
            adapter = PSHelper.GetNetworkFWAdapters().Where(w => w.Id == na.Id).FirstOrDefault();
            _logger.LogInformation("Adapter {0}:{1} category {2}", na.AdapterName, na.InterfaceName, adapter?.NetworkCategory);
        }

        /// <summary>
        /// If the cmdlet fails, netsh sets the address instead, as a static address with prefix 24.
        /// </summary>
        private void TryAddIP(NetworkAdapter na, string ip) {
            try {
                PSHelper.TryAddIP(na.InterfaceName, ip);
            }
            catch (Exception ex) {
                _logger.LogError(ex, "TryAddIP error:");
                TryAddIPNetSH(na, ip);
            }
        }
        private void TryAddIPNetSH(NetworkAdapter na, string ip) {
            var mask = 24;
            // Quotes are removed so the name cannot close the quoted name= argument.
            var name = na.InterfaceName?.Replace("\"", string.Empty);
            try {
                // Process.Start does not wait for netsh, so only a failure to launch it reaches
                // the catch.
                Process.Start("netsh", $"interface ipv4 set address name=\"{name}\" static {ip} {mask}");
            }
            catch (Exception ex) {
                _logger.LogError(ex, "TryAddIPNetSH error:");
            }
        }

        private void StopNetObserve() {
            _netScan = false;
            foreach (var na in _controller.GetNetworkAddresses()) {
                _controller.StopEcl4Discovery(na);
            }
        }
        /// <summary>
        /// The flag is set first so addresses that come up later follow the new state, then the
        /// change is applied to every address the controller already knows.
        /// </summary>
        private void StartNetObserve() {
            _netScan = true;
            foreach (var na in _controller.GetNetworkAddresses()) {
                _controller.StartEcl4Discovery(na);
            }
        }

        private void bgwMain_DoWork(object sender, DoWorkEventArgs e) {

        }

        /// <summary>
        /// CheckOnClick flips Checked on each click, so this handler sees the new state.
        /// </summary>
        private void smiNetDiscovery_CheckedChanged(object sender, EventArgs e) {
            if (smiNetDiscovery.Checked) {
                StartNetObserve();
            }
            else {
                StopNetObserve();
            }
        }
    }
}
