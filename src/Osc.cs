/*
 * Sends OSC messages over UDP, keeping one cached client per host and port. GetOrCreate returns
 * the shared OscClient for a "host:port" key under a lock. Send passes the address and arguments
 * to OscEncoder and writes the result as one datagram. Encode builds three 4-byte-aligned parts:
 * the padded address, a padded type-tag string, then big-endian argument payloads.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;

namespace VelbeLia {

    internal sealed class OscClient : IDisposable {

        private static readonly Dictionary<string, OscClient> _instances = new();
        private static readonly object _lock = new();

        private readonly UdpClient _udp;
        private readonly IPEndPoint _remoteEndPoint;

        private OscClient(string host, int port) {
            _udp = new UdpClient();
            // IPAddress.Parse accepts only an IP literal, so a host name such as "localhost"
            // throws FormatException here and nothing is cached.
            _remoteEndPoint = new IPEndPoint(IPAddress.Parse(host), port);
        }

        public static OscClient GetOrCreate(string host, int port) {
            // The lock makes lookup and insert one step, so concurrent callers with the same key
            // share one client.
            lock (_lock) {
                string key = $"{host}:{port}";

                if (!_instances.TryGetValue(key, out var client)) {
                    client = new OscClient(host, port);
                    _instances[key] = client;
                }

                return client;
            }
        }

        public void Send(string address, params object[] args) {
            // Encoding runs first, so a blank address throws before anything is logged or sent.
            byte[] packet = OscEncoder.Encode(address, args);
            Logger.Info($"OSC SEND → {address} ({string.Join(", ", args)})");
            _udp.Send(packet, packet.Length, _remoteEndPoint);
        }

        public void Dispose()
            => _udp.Dispose();
    }

    internal static class OscEncoder {

        /// <summary>
        /// Internal OSC wire encoder (i, f, s, T, F).
        /// Stateless, no sockets, no networking.
        /// </summary>
        public static byte[] Encode(
            string address,
            object[] args) {

            if (string.IsNullOrWhiteSpace(address))
                throw new ArgumentException(
                    "OSC address cannot be null or empty.",
                    nameof(address));

            var buffer = new List<byte>();

            // 1. OSC address
            WritePaddedString(buffer, address);

            // 2. Type tag string
            var typeTags = new StringBuilder();
            typeTags.Append(',');

            // Arguments of any other type are skipped here and again in the payload loop, which
            // keeps tags and payloads in the same order; (1, 2.5, "x") gives ",ifs".
            foreach (var arg in args) {
                switch (arg) {
                    case int _:
                        typeTags.Append('i');
                        break;

                    case float _:
                    case double _:
                        typeTags.Append('f');
                        break;

                    case string _:
                        typeTags.Append('s');
                        break;

                    // T and F carry the value in the tag alone, so the payload loop writes no
                    // bytes for them.
                    case bool b:
                        // Not OSC-standard, but useful internally
                        typeTags.Append(b ? 'T' : 'F');
                        break;

                    default:
                        continue;
                }
            }

            WritePaddedString(buffer, typeTags.ToString());

            // 3. Arguments
            foreach (var arg in args) {
                switch (arg) {
                    case int i:
                        WriteInt32(buffer, i);
                        break;

                    case float f:
                        WriteFloat(buffer, f);
                        break;

                    case double d:
                        // Doubles are narrowed to 32-bit floats to match the 'f' tag, so precision
                        // beyond float is lost.
                        WriteFloat(buffer, (float)d);
                        break;

                    case string s:
                        WritePaddedString(buffer, s);
                        break;

                    case bool:
                        // No payload for T / F
                        break;
                }
            }

            return buffer.ToArray();
        }

        // --- helpers ---

        private static void WritePaddedString(
            List<byte> buffer,
            string value) {

            buffer.AddRange(Encoding.ASCII.GetBytes(value));
            buffer.Add(0);

            // Padding counts the whole buffer, which works because every earlier write ends on a
            // 4-byte boundary: "/ab" plus its null is 4 bytes with no padding, while "/abc"
            // reaches 5 and is padded to 8.
            while (buffer.Count % 4 != 0)
                buffer.Add(0);
        }

        private static void WriteInt32(
            List<byte> buffer,
            int value) {

            var bytes = BitConverter.GetBytes(value);
            // OSC numbers are big-endian, so bytes are reversed on little-endian hosts: 1 becomes
            // 00 00 00 01.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            buffer.AddRange(bytes);
        }

        private static void WriteFloat(
            List<byte> buffer,
            float value) {

            var bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            buffer.AddRange(bytes);
        }
    }
}
