using ecl4.connect.Helpers;
using lib.ecl4.connect.Devices;
using lib.ecl4.connect.Interfaces;
using lib.ecl4.connect.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ecl4.connect.Tests {
    // Run as root inside a fresh network namespace (README): they bind ports 67, 68 and 80 on
    // loopback and add an address to lo.
    public class ControllerTests {
        /// <summary>
        /// The DHCP server and the search bind to Link.Address, and InterfaceId only travels into
        /// events.
        /// </summary>
        private static readonly NetworkAddress Link = new NetworkAddress { Address = IPAddress.Loopback, InterfaceId = "lo" };

        private static IEcl4Controller NewController() {
            // A LoggerFactory with no providers discards every log entry.
            return ECL4Factory.Instance.Set(new LoggerFactory()).GetEcl4Controller();
        }

        /// <summary>
        /// Checks every 100 ms for up to ten seconds; the final assert evaluates again, so a
        /// success at the deadline still passes.
        /// </summary>
        private static void WaitFor(Func<bool> condition) {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < until)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void NextIpAddressCrossesAnOctet() {
            // The increment carries from the last octet: 255 wraps to 0 and the third octet goes
            // up by one.
            Assert.Equal(IPAddress.Parse("10.0.1.0"), IPHelper.GetNextIpAddress(IPAddress.Parse("10.0.0.255"), 1));
        }

        [Fact]
        public void AdaptersAndAddressesAreRaisedUpAtStartAndDownWhenGone() {
            var controller = NewController();
            var events = new ConcurrentQueue<string>();
            // Handlers run on the poll thread, hence the concurrent queue.
            controller.UpAdapter += na => events.Enqueue("adapter up " + na.InterfaceName);
            controller.UpIPAddress += na => events.Enqueue("up " + na.Address);
            controller.DownIPAddress += na => events.Enqueue("down " + na.Address);
            controller.StartNetworkDiscovery();
            // No waiting is needed, because the first poll is synchronous.
            Assert.Contains("adapter up lo", events);
            Assert.Contains("up 127.0.0.1", events);
            Assert.Contains(controller.GetNetworkAddresses(), na => na.Address.Equals(IPAddress.Loopback) && na.InterfaceId == "lo");

            // The next poll, within about a second, raises the new address up.
            Process.Start("ip", "addr add 127.0.0.77/32 dev lo").WaitForExit();
            WaitFor(() => events.Contains("up 127.0.0.77"));
            Process.Start("ip", "addr del 127.0.0.77/32 dev lo").WaitForExit();
            WaitFor(() => events.Contains("down 127.0.0.77"));
            // Once the down event is raised, the snapshot no longer holds the address.
            Assert.DoesNotContain(controller.GetNetworkAddresses(), na => na.Address.ToString() == "127.0.0.77");
        }

        [Fact]
        public void DhcpGivesEachMacItsOwnAddressAndTheSameOneAgain() {
            var controller = NewController();
            var assigned = new ConcurrentQueue<string>();
            controller.AssignedIP += (na, ip, mac) => assigned.Enqueue(ip + " " + mac);
            controller.StartDhcp(Link, new DhcpPool(IPHelper.GetNextIpAddress(Link.Address, 1)));
            using (var client = new UdpClient()) {
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, 68));
                // A missing reply fails the test after five seconds with a SocketException, rather
                // than hanging it.
                client.Client.ReceiveTimeout = 5000;
                // A datagram that is no DHCP request gets no answer and does not stop the server.
                client.Send(new byte[10], 10, new IPEndPoint(Link.Address, 67));
                // Sequence: MAC 1 is offered .2 and then acknowledged .2; MAC 2 is acknowledged .3
                // without any DISCOVER; MAC 1 asks again and keeps .2.
                Assert.Equal("127.0.0.2", Exchange(client, 1, 1, 2));
                Assert.Equal("127.0.0.2", Exchange(client, 1, 3, 5));
                Assert.Equal("127.0.0.3", Exchange(client, 2, 3, 5));
                Assert.Equal("127.0.0.2", Exchange(client, 1, 3, 5));
            }
            // Only the three REQUESTs appear here; the DISCOVER raises nothing.
            Assert.Equal(new[] { "127.0.0.2 02-00-00-00-00-01", "127.0.0.3 02-00-00-00-00-02", "127.0.0.2 02-00-00-00-00-01" }, assigned);
        }

        /// <summary>
        /// Sends a request of the given DHCP message type for MAC 02-00-00-00-00-{mac} and returns
        /// the address of a reply of the expected type.
        /// </summary>
        private static string Exchange(UdpClient client, byte mac, byte type, byte expected) {
            // 236-byte header, cookie at 236, options 53,1,type,255 at 240, zero padding up to
            // 248.
            var request = new byte[248];
            // op 1 is BOOTREQUEST, htype 1 is Ethernet and hlen 6 is the MAC length.
            request[0] = request[1] = 1;
            request[2] = 6;
            // Byte 7 ends the xid, so each reply shows which client it answers; checked below.
            request[7] = mac;
            new byte[] { 2, 0, 0, 0, 0, mac }.CopyTo(request, 28);
            new byte[] { 99, 130, 83, 99, 53, 1, type, 255 }.CopyTo(request, 236);
            client.Send(request, request.Length, new IPEndPoint(Link.Address, 67));
            var server = new IPEndPoint(IPAddress.Any, 0);
            var reply = client.Receive(ref server);
            // op becomes 2, htype and hlen are kept, hops is cleared and the xid is echoed.
            Assert.Equal(new byte[] { 2, 1, 6, 0, 0, 0, 0, mac }, reply.Take(8));
            // Option 53 carries the expected type, then option 54 names the server, 127.0.0.1.
            Assert.Equal(new byte[] { 53, 1, expected, 54, 4, 127, 0, 0, 1 }, reply.Skip(240).Take(9));
            return new IPAddress(reply.Skip(16).Take(4).ToArray()).ToString();
        }

        [Fact]
        public void SearchFindsADeviceReportsItDownWhenSilentAndStops() {
            var controller = NewController();
            var events = new ConcurrentQueue<string>();
            controller.UpDevice += (na, ip, type) => events.Enqueue("up " + ip + " " + type + " via " + na.Address);
            controller.DownDevice += (na, ip, type) => events.Enqueue("down " + ip + " " + type);
            using (var device = new UdpClient())
            using (var answer = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0))) {
                device.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // The search broadcasts its queries to port 50100.
                device.Client.Bind(new IPEndPoint(IPAddress.Any, 50100));
                device.Client.ReceiveTimeout = 5000;
                controller.StartEcl4Discovery(Link);
                // A second start for the same address changes nothing: still one query a round.
                controller.StartEcl4Discovery(Link);
                var query = new IPEndPoint(IPAddress.Any, 0);
                // Both rounds are answered, so the device stays up with one up event; the
                // unanswered third round reports it down.
                for (var round = 0; round < 2; round++) {
                    Assert.Equal("ECL4?", Encoding.ASCII.GetString(device.Receive(ref query)));
                    // The answer goes back to the query's source, the search socket's own port.
                    answer.Send(Encoding.UTF8.GetBytes("ECL4 310"), 8, query);
                }
                WaitFor(() => events.Contains("down 127.0.0.2 ECL4 310"));
                Assert.Equal(new[] { "up 127.0.0.2 ECL4 310 via 127.0.0.1", "down 127.0.0.2 ECL4 310" }, events);

                controller.StopEcl4Discovery(Link);
                // A query already in flight is given time to arrive and is drained; the next
                // receive then times out after five seconds, longer than a two-second round, which
                // shows that no more queries are sent.
                Thread.Sleep(200);
                while (device.Available > 0)
                    device.Receive(ref query);
                Assert.Throws<SocketException>(() => device.Receive(ref query));
            }
        }

        [Fact]
        public void IsNormUIOnlyWhenTheUIAnswers200() {
            var controller = NewController();
            var ok = Serve("127.0.0.2", "200 OK");
            var failing = Serve("127.0.0.3", "500 Internal Server Error");
            Assert.True(controller.IsNormUI(IPAddress.Parse("127.0.0.2")));
            Assert.False(controller.IsNormUI(IPAddress.Parse("127.0.0.3")));
            Assert.False(controller.IsNormUI(IPAddress.Parse("127.0.0.4")));
            ok.Stop();
            failing.Stop();
        }

        /// <summary>
        /// Accepts a single connection, reads the request with one read of up to 4096 bytes,
        /// answers with the status and an empty body, and closes.
        /// </summary>
        private static TcpListener Serve(string ip, string status) {
            var listener = new TcpListener(IPAddress.Parse(ip), 80);
            listener.Start();
            Task.Run(() => {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream()) {
                    stream.Read(new byte[4096], 0, 4096);
                    var response = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(response, 0, response.Length);
                }
            });
            return listener;
        }
    }
}
