using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace lib.ecl4.connect.Devices {
    /// <summary>
    /// Searches the network of one address for ECL4 devices: every round the query "ECL4?" is
    /// broadcast to 255.255.255.255:50100 from a socket bound to that address, and each device
    /// answers with its type in UTF-8. A device is up from its first answer and down after a round
    /// without one.
    /// </summary>
    internal class Ecl4Search {
        private const int Port = 50100;
        private const int RoundMs = 2000;
        private static readonly byte[] Query = Encoding.ASCII.GetBytes("ECL4?");

        private readonly IPAddress _address;
        private readonly Action<IPAddress, string> _up;
        private readonly Action<IPAddress, string> _down;
        private readonly ILogger _logger;
        private readonly UdpClient _udp;
        private volatile bool _stopped;

        public Ecl4Search(IPAddress address, Action<IPAddress, string> up, Action<IPAddress, string> down, ILogger logger) {
            _address = address;
            _up = up;
            _down = down;
            _logger = logger;
            _udp = new UdpClient(new IPEndPoint(address, 0)) { EnableBroadcast = true };
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Stop() {
            _stopped = true;
            _udp.Close();
        }

        private void Run() {
            var devices = new Dictionary<IPAddress, string>();
            while (!_stopped) {
                var found = new Dictionary<IPAddress, string>();
                var until = DateTime.UtcNow.AddMilliseconds(RoundMs);
                try {
                    _udp.Send(Query, Query.Length, new IPEndPoint(IPAddress.Broadcast, Port));
                    while (DateTime.UtcNow < until) {
                        _udp.Client.ReceiveTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
                        var device = new IPEndPoint(IPAddress.Any, 0);
                        var type = Encoding.UTF8.GetString(_udp.Receive(ref device));
                        found[device.Address] = type;
                    }
                }
                catch (Exception ex) {
                    if (_stopped)
                        return;
                    // A receive time-out ends the round; any other fault is logged and waits the
                    // round out.
                    if (!(ex is SocketException se && se.SocketErrorCode == SocketError.TimedOut))
                        _logger.LogError(ex, "ECL4 search error on " + _address);
                    var rest = until - DateTime.UtcNow;
                    if (rest > TimeSpan.Zero)
                        Thread.Sleep(rest);
                }
                if (_stopped)
                    return;
                var lost = devices.Where(d => !found.ContainsKey(d.Key)).ToList();
                var come = found.Where(d => !devices.ContainsKey(d.Key)).ToList();
                devices = found;
                try {
                    foreach (var d in lost) _down(d.Key, d.Value);
                    foreach (var d in come) _up(d.Key, d.Value);
                }
                catch (Exception ex) {
                    _logger.LogError(ex, "ECL4 device handler error on " + _address);
                }
            }
        }
    }
}
