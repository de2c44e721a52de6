/*
 * Builds byte-exact sensor packets for the tests. The sync bytes, little-endian length, payload
 * header, timestamp, temperature and XOR checksum are laid out by hand, so the parser and decoders
 * can be checked against known input.
 */
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Viewer_D2.Tests
{
    // Packets as the sensor sends them: 0x5A 0x77 0xFF, length LSB, MSB, payload, XOR checksum
    internal static class SensorPackets
    {
        public static byte[] Frame(List<byte> payload)
        {
            // The length counts only the payload, header fields included, and is stored low byte
            // first.
            List<byte> frame = new List<byte> { 0x5A, 0x77, 0xFF, (byte)(payload.Count & 0xFF), (byte)(payload.Count >> 8) };
            frame.AddRange(payload);

            byte checksum = 0;
            // The checksum covers the length bytes and the payload but not the three sync bytes;
            // for the stop request 0x02 ^ 0x00 ^ 0x02 ^ 0x00 = 0x00.
            for (int i = 3; i < frame.Count; ++i)
            {
                checksum ^= frame[i];
            }
            frame.Add(checksum);

            return frame.ToArray();
        }

        public static byte[] Packet2D(ushort timestamp, short temperature, ushort[] distances)
        {
            List<byte> payload = Header(1, timestamp, temperature);
            foreach (ushort distance in distances)
            {
                // Each 2D distance is two bytes, low byte first.
                payload.Add((byte)(distance & 0xFF));
                payload.Add((byte)(distance >> 8));
            }
            return Frame(payload);
        }

        // 12-bit distances in pairs of 3 bytes, with 2 bytes of amplitude after each pair when given
        public static byte[] Packet3D(ushort timestamp, short temperature, ushort[] distances, byte[] amplitudes = null)
        {
            List<byte> payload = Header((byte)(amplitudes == null ? 8 : 136), timestamp, temperature);
            for (int i = 0; i < distances.Length; i += 2)
            {
                // Two 12-bit values share three bytes, so 0xABC and 0x123 give 0xAB, 0xC1, 0x23;
                // the distances must have an even count and fit in 12 bits.
                payload.Add((byte)(distances[i] >> 4));
                payload.Add((byte)(((distances[i] & 0xF) << 4) | (distances[i + 1] >> 8)));
                payload.Add((byte)(distances[i + 1] & 0xFF));
                if (amplitudes != null)
                {
                    payload.Add(amplitudes[i]);
                    payload.Add(amplitudes[i + 1]);
                }
            }
            return Frame(payload);
        }

        public static ushort[] Distances(int count, int first, int step, int modulo)
        {
            ushort[] distances = new ushort[count];
            for (int i = 0; i < count; ++i)
            {
                // Values run from first to first + modulo - 1; for example, Distances(161, 200,
                // 37, 7800) reaches at most 6120.
                distances[i] = (ushort)(first + (i * step) % modulo);
            }
            return distances;
        }

        private static List<byte> Header(byte packet_header, ushort timestamp, short temperature)
        {
            // Temperature is written as two's complement, so -52 becomes 0xCC 0xFF.
            return new List<byte> { packet_header, (byte)(timestamp & 0xFF), (byte)(timestamp >> 8), (byte)(temperature & 0xFF), (byte)(temperature >> 8) };
        }
    }
}
