using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace TelvoVio.Plugins.SystemTime
{
    /// <summary>
    /// A simple NTP client (RFC 4330): one client request over UDP to the server, given as "host"
    /// or "host:port" (port 123 by default).
    /// </summary>
    public class Ntp
    {
        private const int DefaultPort = 123;
        private const int TimeoutMs = 5000;
        private const int PacketLength = 48;

        /// <summary>
        /// Era 0 starts 1900-01-01; a seconds value with the top bit clear is read as era 1, which
        /// starts 2036-02-07 06:28:16 UTC.
        /// </summary>
        private static readonly DateTime Era0 = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime Era1 = new DateTime(2036, 2, 7, 6, 28, 16, DateTimeKind.Utc);

        private readonly string _server;
        private readonly string _host;
        private readonly int _port;

        public Ntp(string server)
        {
            if (string.IsNullOrWhiteSpace(server))
                throw new ArgumentException("an NTP server must be given", nameof(server));
            _server = server;
            var colon = server.LastIndexOf(':');
            if (colon > 0 && server.IndexOf(':') == colon && int.TryParse(server.Substring(colon + 1), out var port))
            {
                _host = server.Substring(0, colon);
                _port = port;
            }
            else
            {
                _host = server;
                _port = DefaultPort;
            }
        }

        /// <summary>
        /// Asks the server for its time. TimeOffset is how far the server's clock is ahead of this
        /// machine's: ((T2 - T1) + (T3 - T4)) / 2. Throws NtpException when no valid answer comes.
        /// </summary>
        public NtpTime GetTime()
        {
            var request = new byte[PacketLength];
            // LI = 0, version 4, mode 3 (client)
            request[0] = 0x23;

            byte[] reply;
            DateTime t1, t4;
            try
            {
                using (var udp = new UdpClient())
                {
                    udp.Client.ReceiveTimeout = TimeoutMs;
                    udp.Client.SendTimeout = TimeoutMs;
                    udp.Connect(_host, _port);

                    t1 = DateTime.UtcNow;
                    WriteTimestamp(request, 40, t1);
                    udp.Send(request, request.Length);

                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    reply = udp.Receive(ref remote);
                    t4 = DateTime.UtcNow;
                }
            }
            catch (SocketException e)
            {
                throw new NtpException($"no answer from NTP server {_server}: {e.Message}", e);
            }

            if (reply.Length < PacketLength)
                throw new NtpException($"NTP server {_server} sent a short packet of {reply.Length} bytes");
            var mode = reply[0] & 0x07;
            if (mode != 4 && mode != 5)
                throw new NtpException($"NTP server {_server} answered in mode {mode}, not as a server");
            if (reply[1] == 0)
                throw new NtpException($"NTP server {_server} refused the request (kiss code {System.Text.Encoding.ASCII.GetString(reply, 12, 4)})");
            // The originate timestamp must echo our transmit timestamp, or the answer is not ours.
            if (!reply.Skip(24).Take(8).SequenceEqual(request.Skip(40).Take(8)))
                throw new NtpException($"NTP server {_server} answered another request");

            var t2 = ReadTimestamp(reply, 32);
            var t3 = ReadTimestamp(reply, 40);
            return new NtpTime(TimeSpan.FromTicks(((t2 - t1).Ticks + (t3 - t4).Ticks) / 2));
        }

        private static DateTime ReadTimestamp(byte[] packet, int offset)
        {
            uint seconds = ReadUInt32(packet, offset);
            uint fraction = ReadUInt32(packet, offset + 4);
            var era = (seconds & 0x80000000) != 0 ? Era0 : Era1;
            return era.AddTicks(seconds * TimeSpan.TicksPerSecond + (long)((ulong)fraction * TimeSpan.TicksPerSecond >> 32));
        }

        private static void WriteTimestamp(byte[] packet, int offset, DateTime time)
        {
            var era = time < Era1 ? Era0 : Era1;
            var ticks = (time - era).Ticks;
            WriteUInt32(packet, offset, (uint)(ticks / TimeSpan.TicksPerSecond));
            WriteUInt32(packet, offset + 4, (uint)(((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond));
        }

        private static uint ReadUInt32(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);

        private static void WriteUInt32(byte[] b, int i, uint v)
        {
            b[i] = (byte)(v >> 24);
            b[i + 1] = (byte)(v >> 16);
            b[i + 2] = (byte)(v >> 8);
            b[i + 3] = (byte)v;
        }
    }

    /// <summary>
    /// The answer of an NTP server.
    /// </summary>
    public class NtpTime
    {
        public NtpTime(TimeSpan timeOffset)
        {
            TimeOffset = timeOffset;
        }

        public TimeSpan TimeOffset { get; }
    }
}
