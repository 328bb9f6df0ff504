/*
 * Each server's background thread receives datagrams on its port-67 socket, hands them to Answer
 * and broadcasts any reply. Answer accepts only BOOTREQUESTs with the magic cookie and a DISCOVER
 * or REQUEST type. It leases from the pool by client hardware address and builds a fixed reply
 * carrying type, server identifier, lease time and subnet mask options. It reports each ACK
 * through the assigned callback as (ip, mac). A fault on one datagram is logged, and the loop goes
 * on to the next.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using lib.ecl4.connect.Models;

namespace lib.ecl4.connect.Services {
    /// <summary>
    /// A DHCP server (RFC 2131) for one link: bound to the link's own address on port 67, never to
    /// 0.0.0.0, it answers DISCOVER with OFFER and REQUEST with ACK from its pool and sends its
    /// replies to 255.255.255.255:68.
    /// </summary>
    internal class DhcpServer {
        private const byte Discover = 1, Offer = 2, Request = 3, Ack = 5;
        /// <summary>
        /// One day, sent big-endian in option 51.
        /// </summary>
        private const int LeaseSeconds = 86400;
        /// <summary>
        /// Fills bytes 236 to 239 of every DHCP packet; the options start at 240.
        /// </summary>
        private static readonly byte[] MagicCookie = { 99, 130, 83, 99 };

        private readonly IPAddress _address;
        private readonly DhcpPool _pool;
        private readonly Action<string, string> _assigned;
        private readonly ILogger _logger;
        private readonly UdpClient _udp;

        public DhcpServer(IPAddress address, DhcpPool pool, Action<string, string> assigned, ILogger logger) {
            _address = address;
            _pool = pool;
            _assigned = assigned;
            _logger = logger;
            _udp = new UdpClient(new IPEndPoint(address, 67)) { EnableBroadcast = true };
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve() {
            var client = new IPEndPoint(IPAddress.Any, 0);
            while (true) {
                try {
                    // Receive blocks until a datagram arrives; a null from Answer drops it
                    // silently.
                    var reply = Answer(_udp.Receive(ref client));
                    if (reply != null)
                        _udp.Send(reply, reply.Length, new IPEndPoint(IPAddress.Broadcast, 68));
                }
                catch (Exception ex) {
                    _logger.LogError(ex, "DHCP error on " + _address);
                }
            }
        }

        private byte[] Answer(byte[] request) {
            // 240 is the 236-byte fixed header plus the cookie, and op 1 marks a BOOTREQUEST, so
            // the test's 10-byte datagram is dropped here.
            if (request.Length < 240 || request[0] != 1 || !request.Skip(236).Take(4).SequenceEqual(MagicCookie))
                return null;
            // Option 53 is the message type; RELEASE, INFORM and other types get no reply.
            var type = Option(request, 53);
            if (type == null || (type[0] != Discover && type[0] != Request))
                return null;
            // hlen at byte 2 is capped at the 16-byte chaddr field, so an Ethernet client
            // 02:00:00:00:00:01 yields the key "02-00-00-00-00-01".
            var mac = BitConverter.ToString(request, 28, Math.Min((int)request[2], 16));
            // The same MAC gets the same address, so an OFFER and its later REQUEST agree.
            var ip = _pool.GetAddress(mac);

            // The header up to chaddr is the client's (xid, flags, giaddr, chaddr), with op BOOTREPLY,
            // no hops or secs, and yiaddr the address given.
            var reply = new byte[240];
            Array.Copy(request, reply, 44);
            reply[0] = 2;
            reply[3] = reply[8] = reply[9] = 0;
            // yiaddr sits at offset 16.
            ip.GetAddressBytes().CopyTo(reply, 16);
            MagicCookie.CopyTo(reply, 236);
            var packet = new List<byte>(reply);
            // A REQUEST is acknowledged with whatever address the pool holds for that MAC,
            // whatever address the client asked for.
            AddOption(packet, 53, type[0] == Discover ? Offer : Ack);
            AddOption(packet, 54, _address.GetAddressBytes());
            // HostToNetworkOrder turns 86400 into the bytes 00 01 51 80.
            AddOption(packet, 51, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(LeaseSeconds)));
            // Option 1, a fixed /24 subnet mask.
            AddOption(packet, 1, 255, 255, 255, 0);
            // Option 255 ends the option list.
            packet.Add(255);
            // BOOTP clients expect at least 300 bytes.
            while (packet.Count < 300)
                packet.Add(0);

            _logger.LogInformation("DHCP {0} {1} for {2}", type[0] == Discover ? "offer" : "ack", ip, mac);
            // Only ACKs are reported, so a DISCOVER alone raises no AssignedIP.
            if (type[0] == Request)
                _assigned(ip.ToString(), mac);
            return packet.ToArray();
        }

        private static byte[] Option(byte[] packet, byte code) {
            // Pad (0) takes one byte and any other option takes code, length and value; the walk
            // stops at 255. For the test's 53,1,3,255 the loop matches at 240 and returns [3].
            for (var i = 240; i + 1 < packet.Length && packet[i] != 255; i += packet[i] == 0 ? 1 : packet[i + 1] + 2) {
                if (packet[i] == code)
                    return packet.Skip(i + 2).Take(packet[i + 1]).ToArray();
            }
            return null;
        }

        /// <summary>
        /// The length is one byte, written before the value.
        /// </summary>
        private static void AddOption(List<byte> packet, byte code, params byte[] value) {
            packet.Add(code);
            packet.Add((byte)value.Length);
            packet.AddRange(value);
        }
    }
}
