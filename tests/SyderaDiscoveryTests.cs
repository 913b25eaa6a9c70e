/*
 * Checks discovery end to end over loopback: the request reaches a socket standing in for a pump,
 * the reply comes back through Receive and EndReceive, and parsePacket reads MAC, address and
 * serial from offset 5. Also checks how parsePacket handles replies cut short, and that Device and
 * SyderaDiscovery compare equal by MAC alone.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SYDERA;
using Xunit;

namespace SYDERA.Tests
{
    public class SyderaDiscoveryTests
    {
        static readonly byte[] pumpMac = { 0x02, 0x11, 0x22, 0x33, 0x44, 0x55 };

        /// <summary>
        /// A pump's 32-byte reply: SYDRA, 'A', MAC, address, serial NUL-padded to 16 bytes.
        /// </summary>
        static byte[] Reply(string serial)
        {
            return Encoding.ASCII.GetBytes("SYDRAA")
                .Concat(pumpMac)
                .Concat(new byte[] { 127, 0, 0, 1 })
                .Concat(Encoding.ASCII.GetBytes(serial.PadRight(16, '\0')))
                .ToArray();
        }

        [Fact]
        public void DiscoveryRoundTripOnLoopback()
        {
            // BroadcastAddress is static, so pointing it at loopback sends the request to the pump
            // socket bound below on the discovery port.
            SyderaDiscovery.BroadcastAddress = IPAddress.Loopback;
            using UdpClient pump = new UdpClient(new IPEndPoint(IPAddress.Loopback, SyderaDiscovery.Port));
            pump.Client.ReceiveTimeout = 5000;
            SyderaDiscovery discovery = new SyderaDiscovery();
            byte[] bytes = null;
            ManualResetEventSlim received = new ManualResetEventSlim();
            discovery.Receive(res =>
            {
                bytes = discovery.EndReceive(res);
                received.Set();
            });

            discovery.SendDiscoveryPacket();
            IPEndPoint program = null;
            // The pump answers the endpoint the request came from, which is the ephemeral port the
            // discovery client bound in its constructor.
            Assert.Equal("SYDRAQ", Encoding.ASCII.GetString(pump.Receive(ref program)));
            byte[] reply = Reply("PS123456");
            pump.Send(reply, reply.Length, program);

            Assert.True(received.Wait(5000));
            // Byte 5 is the 'A' type byte after the five-letter prefix, which is why parsePacket
            // is given offset 5.
            Assert.Equal(65, bytes[5]);
            SyderaDiscovery ed = new SyderaDiscovery(true);
            ed.parsePacket(bytes, 5);
            Assert.Equal(pumpMac, ed.mac);
            Assert.Equal("127.0.0.1", new IPAddress(ed.ip).ToString());
            // The full reply holds all 16 serial bytes (32 - 5 - 11), so ser keeps the NUL padding
            // and is cut at the first NUL.
            Assert.Equal("PS123456", new string(ed.ser).Split('\0')[0]);
        }

        [Fact]
        public void RepliesCutShort()
        {
            byte[] reply = Reply("PS123456");
            SyderaDiscovery ed = new SyderaDiscovery(true);

            // 14 bytes end inside the address, which needs bytes 12 to 15, so Array.Copy throws.
            Assert.ThrowsAny<ArgumentException>(() => ed.parsePacket(reply.Take(14).ToArray(), 5));

            // With 20 bytes the serial count is Math.Min(16, 20 - 5 - 11) = 4 characters.
            ed.parsePacket(reply.Take(20).ToArray(), 5);
            Assert.True(ed.ser.Length < 7);
        }

        [Fact]
        public void EqualByMacAlone()
        {
            Device device = new Device() { mac = pumpMac, Name = "a", IP = "127.0.0.1" };
            // A cloned MAC with a different name and address still counts as equal, since the
            // comparison is by array content, not by reference.
            Device renamed = new Device() { mac = (byte[])pumpMac.Clone(), Name = "b", IP = "127.0.0.2" };
            Device other = new Device() { mac = new byte[] { 2, 0, 0, 0, 0, 1 }, Name = "a", IP = "127.0.0.1" };
            Assert.Equal(device, renamed);
            Assert.Equal(device.GetHashCode(), renamed.GetHashCode());
            Assert.NotEqual(device, other);

            SyderaDiscovery packet = new SyderaDiscovery(true);
            packet.parsePacket(Reply("PS123456"), 5);
            // A different serial with the same MAC still gives an equal reply.
            SyderaDiscovery again = new SyderaDiscovery(true);
            again.parsePacket(Reply("PS999999"), 5);
            SyderaDiscovery otherPacket = new SyderaDiscovery(true) { mac = other.mac };
            Assert.Equal(packet, again);
            Assert.Equal(packet.GetHashCode(), again.GetHashCode());
            Assert.NotEqual(packet, otherPacket);
        }
    }
}
