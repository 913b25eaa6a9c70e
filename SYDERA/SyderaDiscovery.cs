using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SYDERA
{
    /// <summary>
    /// Sends the discovery request and receives the pumps' replies. An instance made with
    /// SyderaDiscovery(true) has no socket and only holds one parsed reply.
    /// </summary>
    public class SyderaDiscovery
    {
        /// <summary>
        /// The UDP port the pumps listen on for discovery requests.
        /// </summary>
        public const int Port = 50505;

        /// <summary>
        /// Where SendDiscoveryPacket sends the request; tests point it at 127.0.0.1.
        /// </summary>
        public static IPAddress BroadcastAddress = IPAddress.Broadcast;

        public byte[] mac;
        public byte[] ip;
        public char[] ser;

        private UdpClient client;

        public SyderaDiscovery()
        {
            client = new UdpClient(0);
            client.EnableBroadcast = true;
        }

        public SyderaDiscovery(bool packetOnly)
        {
        }

        public void Receive(AsyncCallback callback)
        {
            client.BeginReceive(callback, null);
        }

        /// <summary>
        /// Returns the datagram's bytes, or null when the socket reports an error, so the caller
        /// can re-arm the receive.
        /// </summary>
        public byte[] EndReceive(IAsyncResult res)
        {
            IPEndPoint sender = null;
            try
            {
                return client.EndReceive(res, ref sender);
            }
            catch (SocketException)
            {
                return null;
            }
        }

        public void SendDiscoveryPacket()
        {
            byte[] request = Encoding.ASCII.GetBytes("SYDRAQ");
            client.Send(request, request.Length, new IPEndPoint(BroadcastAddress, Port));
        }

        /// <summary>
        /// data[offset] is the type byte; the MAC (6 bytes), the IPv4 address (4 bytes) and the
        /// serial (as many of its 16 NUL-padded ASCII bytes as the datagram holds) follow. A
        /// datagram cut inside MAC or address throws.
        /// </summary>
        public void parsePacket(byte[] data, int offset)
        {
            mac = new byte[6];
            ip = new byte[4];
            Array.Copy(data, offset + 1, mac, 0, 6);
            Array.Copy(data, offset + 7, ip, 0, 4);
            ser = Encoding.ASCII.GetChars(data, offset + 11, Math.Min(16, data.Length - offset - 11));
        }

        /// <summary>
        /// Replies are the same pump when their MACs are.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is SyderaDiscovery other && StructuralComparisons.StructuralEqualityComparer.Equals(mac, other.mac);
        }

        public override int GetHashCode()
        {
            return StructuralComparisons.StructuralEqualityComparer.GetHashCode(mac);
        }
    }
}
