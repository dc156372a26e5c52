/*
 * Tests the time functions through RPC against a local UDP responder that answers one NTP request
 * with a chosen offset. NtpResponder runs the responder on its own thread and returns its port
 * once it is listening. WriteTimestamp encodes times into the NTP packet. Other tests cover a
 * server that never answers, clock adjustment, and mapping IANA zone names to Windows zone names.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static TelvoVio.Tests.RasHost;

namespace TelvoVio.Tests
{
    public class SystemTimeTests
    {
        /// <summary>
        /// NTP timestamps count seconds from the start of 1900 UTC.
        /// </summary>
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Answers one NTP request with a clock that is ahead of this machine's by the given time.
        /// </summary>
        private static (int port, Task served) NtpResponder(TimeSpan ahead)
        {
            // Port 0 lets the system pick a free loopback port, which is read back just below.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Receive gives up after ten seconds, so the served task faults instead of hanging
            // when no request comes.
            udp.Client.ReceiveTimeout = 10000;
            var port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            var listening = new ManualResetEventSlim();
            // LongRunning gives the blocking Receive a thread of its own.
            var served = Task.Factory.StartNew(() =>
            {
                using (udp)
                {
                    var client = new IPEndPoint(IPAddress.Any, 0);
                    listening.Set();
                    var request = udp.Receive(ref client);
                    // 48 bytes is the NTP header without extension fields.
                    var reply = new byte[48];
                    reply[0] = 0x24; // version 4, mode 4 (server)
                    reply[1] = 2;    // stratum
                    // The request's transmit timestamp becomes the reply's originate timestamp,
                    // which lets the client match the reply and measure the round trip.
                    Array.Copy(request, 40, reply, 24, 8);
                    // Receive and transmit times are both now plus ahead, so the client's offset,
                    // the mean over the two legs, comes out close to ahead.
                    WriteTimestamp(reply, 32, DateTime.UtcNow + ahead);
                    WriteTimestamp(reply, 40, DateTime.UtcNow + ahead);
                    udp.Send(reply, reply.Length, client);
                }
            }, TaskCreationOptions.LongRunning);
            // The request is sent once the responder waits for it, so it is answered at once and
            // both legs of the round trip are alike.
            listening.Wait(10000);
            return (port, served);
        }

        /// <summary>
        /// Writes a 64-bit NTP timestamp big-endian: 32 bits of whole seconds since 1900, then 32
        /// bits of fraction. For half a second past a whole second, the remainder is 5,000,000
        /// ticks, and (5,000,000 &lt;&lt; 32) / 10,000,000 gives 0x80000000.
        /// </summary>
        private static void WriteTimestamp(byte[] packet, int offset, DateTime time)
        {
            var ticks = (time - NtpEpoch).Ticks;
            var seconds = (uint)(ticks / TimeSpan.TicksPerSecond);
            // The shift is done in ulong, where even the largest remainder, 9,999,999 ticks, still
            // fits after shifting by 32.
            var fraction = (uint)(((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond);
            for (var i = 0; i < 4; i++)
            {
                packet[offset + i] = (byte)(seconds >> (24 - 8 * i));
                packet[offset + 4 + i] = (byte)(fraction >> (24 - 8 * i));
            }
        }

        [Fact]
        public async Task NetworkTimeDifferenceIsTheServersOffset()
        {
            var (port, served) = NtpResponder(TimeSpan.FromSeconds(100));
            var answer = Invoke("GetNetworkTimeDifference", $"127.0.0.1:{port}");
            // Awaiting served confirms that the responder received the request and answered it.
            await served;
            Assert.False((bool)answer["IsException"], (string)answer["ExceptionMessage"]);
            // The 100 seconds ahead is allowed one second either way for the round trip and
            // timing.
            Assert.InRange((double)answer["Result"], 99, 101);
        }

        [Fact]
        public void NetworkTimeFromAServerThatDoesNotAnswerIsAnError()
        {
            int port;
            // Binding and then closing a socket yields a loopback port on which nothing listens.
            using (var closed = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)closed.Client.LocalEndPoint).Port;
            var answer = Invoke("GetNetworkTimeDifference", $"127.0.0.1:{port}");
            Assert.True((bool)answer["IsException"]);
            // StartsWith allows further text after the server address.
            Assert.StartsWith($"no answer from NTP server 127.0.0.1:{port}", (string)answer["ExceptionMessage"]);
        }

        [Fact]
        public void ClockAdjustmentGoesThroughTheWin32StandIn()
        {
            var before = DateTime.UtcNow;
            // The offset is in seconds, so -3600.5 asks for the clock to go back one hour and half
            // a second.
            Assert.True((bool)Invoke("AdjustSystemClock", -3600.5)["Result"]);
            // The stand-in leaves this machine's clock alone.
            Assert.InRange(DateTime.UtcNow - before, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void IanaZonesMapToWindowsZones()
        {
            // The lower-case name still maps, so the lookup ignores case.
            Assert.Equal("W. Europe Standard Time", (string)Invoke("IanaTimeZoneToVendorTimeZone", "europe/berlin")["Result"]);
            // CLDR lists India under the alias Asia/Calcutta.
            Assert.Equal("India Standard Time", (string)Invoke("IanaTimeZoneToVendorTimeZone", "Asia/Kolkata")["Result"]);

            var unknown = Invoke("IanaTimeZoneToVendorTimeZone", "Mars/Olympus_Mons");
            Assert.True((bool)unknown["IsException"]);
            Assert.Equal("Timezone 'Mars/Olympus_Mons' not found in the common locale data repository (Windows CLDR)", (string)unknown["ExceptionMessage"]);
            // SetSystemTimeZone answers an unknown zone with false rather than with an error.
            Assert.False((bool)Invoke("SetSystemTimeZone", "Mars/Olympus_Mons")["Result"]);
        }
    }
}
