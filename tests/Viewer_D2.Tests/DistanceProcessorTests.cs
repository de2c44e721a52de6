/*
 * Drives the packet parser and the distance decoders with packets built by SensorPackets. The
 * tests check that 2D and 3D frames come back intact, that damaged input is skipped and that the
 * per-pixel Kalman filters smooth noise. Each frame follows the same order of calls: bytes go into
 * RenvitraParser until it reports a packet type, then CheckBufferStatus runs with that type, then
 * the matching GetDistance method fills static buffers that the asserts read back. The state is
 * static, so each test starts from InitDataControl.
 */
using System;
using Viewer_D2.Models;
using Xunit;

namespace Viewer_D2.Tests
{
    public class DistanceProcessorTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this resets the shared parser and buffers
        /// before every one.
        /// </summary>
        public DistanceProcessorTests()
        {
            DistanceProcessor.InitDataControl();
        }

        // Bytes one by one to the parser, as the receive loop hands them on; the packet type of the last byte
        private static byte Feed(byte[] frame)
        {
            // Only the value after the last byte counts: a valid frame yields its payload header,
            // a rejected one 0.
            byte packet_header_type = 0;
            foreach (byte data in frame)
            {
                packet_header_type = DistanceProcessor.RenvitraParser(DistanceProcessor.GetCurrentPacketData(), data);
            }
            return packet_header_type;
        }

        private static void Receive3D(ushort[] distances, bool enable_kalman_filter)
        {
            // 8 is the payload header of a depth-only 3D packet.
            byte packet_header_type = Feed(SensorPackets.Packet3D(0, 0, distances));
            Assert.Equal(8, packet_header_type);

            byte[] packet_data = DistanceProcessor.GetCurrentPacketData();
            DistanceProcessor.CheckBufferStatus(packet_data, packet_header_type);
            DistanceProcessor.GetDistanceArray3D(ref packet_data, enable_kalman_filter);
        }

        [Fact]
        public void Packets_GiveBackWhatWasPackedIntoThem()
        {
            // These are 161 values from 200 upward in steps of 37 mod 7800, so none reach the
            // 16000 error codes except the one planted at index 5, which must come back unchanged.
            ushort[] distances_2d = SensorPackets.Distances(161, 200, 37, 7800);
            distances_2d[5] = D2_Const.BAD_PIXEL_2D;
            // The 2D payload header is 1, and the negative temperature checks that the field is
            // read as signed.
            Assert.Equal(1, Feed(SensorPackets.Packet2D(513, -52, distances_2d)));

            byte[] packet_data = DistanceProcessor.GetCurrentPacketData();
            DistanceProcessor.CheckBufferStatus(packet_data, 1);
            DistanceProcessor.GetDistanceArray2D(ref packet_data);

            Assert.Equal(161, DistanceProcessor.DATA_LENGTH_2D);
            Assert.Equal(distances_2d, DistanceProcessor.distance_buffer_2d);
            Assert.Equal(513, DistanceProcessor.timestamp_mode_2d);
            Assert.Equal(-52, DistanceProcessor.temperature_mode_2d);

            // Values of 50 + (i * 13) mod 4046 span 50 to 4095, the full 12-bit range, and a
            // saturation code sits at the last pixel.
            ushort[] distances_3d = SensorPackets.Distances(9600, 50, 13, 4046);
            distances_3d[9599] = D2_Const.SATURATION_VALUE_3D;
            // A timestamp of 65000 checks that the field is read as unsigned.
            Assert.Equal(8, Feed(SensorPackets.Packet3D(65000, 315, distances_3d)));

            packet_data = DistanceProcessor.GetCurrentPacketData();
            DistanceProcessor.CheckBufferStatus(packet_data, 8);
            DistanceProcessor.GetDistanceArray3D(ref packet_data, false);

            Assert.Equal(distances_3d, DistanceProcessor.distance_buffer_3d);
            Assert.Equal(65000, DistanceProcessor.timestamp_mode_3d);
            Assert.Equal(315, DistanceProcessor.temperature_mode_3d);

            // depth and amplitude: a new connection sizes the 3D buffers again
            DistanceProcessor.InitDataControl();
            byte[] amplitudes = new byte[9600];
            for (int i = 0; i < amplitudes.Length; ++i)
            {
                // (byte)(i * 7) wraps modulo 256, so the amplitudes cover every byte value.
                amplitudes[i] = (byte)(i * 7);
            }
            // Reversing makes these distances differ from the previous frame, so the assert can't
            // pass on stale buffer contents.
            Array.Reverse(distances_3d);
            Assert.Equal(136, Feed(SensorPackets.Packet3D(7, 250, distances_3d, amplitudes)));

            packet_data = DistanceProcessor.GetCurrentPacketData();
            DistanceProcessor.CheckBufferStatus(packet_data, 136);
            DistanceProcessor.GetDistanceAndAmplitudeArray3D(ref packet_data, false);

            Assert.Equal(distances_3d, DistanceProcessor.distance_buffer_3d);
            Assert.Equal(amplitudes, DistanceProcessor.amplitude_buffer_3d);
            Assert.Equal(7, DistanceProcessor.timestamp_mode_3d);
            Assert.Equal(250, DistanceProcessor.temperature_mode_3d);
        }

        [Fact]
        public void Parser_IgnoresBadChecksum_AndFindsTheNextPacket()
        {
            byte[] bad_packet = SensorPackets.Packet2D(1, 1, SensorPackets.Distances(161, 300, 1, 100));
            // Flipping the lowest bit of the XOR checksum must drop the whole packet, leaving 0
            // after its last byte.
            bad_packet[bad_packet.Length - 1] ^= 0x01;
            Assert.Equal(0, Feed(bad_packet));

            // noise, a broken header and a length too long for the buffer are skipped
            Assert.Equal(0, Feed(new byte[] { 0x00, 0x5A, 0x77, 0x00, 0x5A, 0x77, 0xFF, 0xFF, 0xFF }));
            // A valid packet right after the junk still parses, so the parser finds the next
            // header again.
            Assert.Equal(1, Feed(SensorPackets.Packet2D(2, 2, SensorPackets.Distances(161, 300, 1, 100))));
        }

        [Fact]
        public void KalmanFilter_SettlesNoise_RestartsOnJumps_PassesErrorCodes()
        {
            KalmanFiltering.Instance.InitKalmanFilter();
            // The ten offsets sum to 0, so over 60 frames (six full cycles) each pixel's readings
            // average exactly 1000.
            int[] noise = { 12, -9, 15, -14, 6, -11, 13, -7, 10, -15 };
            ushort[] distances = new ushort[9600];

            for (int frame = 0; frame < 60; ++frame)
            {
                Array.Fill(distances, (ushort)(1000 + noise[frame % noise.Length]));
                // An error code at pixel 9598 in every frame must bypass the filter and come out
                // as is.
                distances[9598] = D2_Const.ADC_OVERFLOW_3D;
                Receive3D(distances, true);
            }

            // the first and the last pixel settle near the mean of their measurements
            Assert.InRange(DistanceProcessor.distance_buffer_3d[0], 997, 1003);
            Assert.InRange(DistanceProcessor.distance_buffer_3d[9599], 997, 1003);
            Assert.Equal(D2_Const.ADC_OVERFLOW_3D, DistanceProcessor.distance_buffer_3d[9598]);

            // a jump restarts the pixel at the raw value, from which it goes on
            Array.Fill(distances, (ushort)1100);
            Receive3D(distances, true);
            Assert.Equal(1100, DistanceProcessor.distance_buffer_3d[9599]);

            Array.Fill(distances, (ushort)1110);
            Receive3D(distances, true);
            // From 1100 the filtered value moves toward 1110 but not all the way, so it lands
            // between 1100 and 1109.
            Assert.InRange(DistanceProcessor.distance_buffer_3d[9599], 1100, 1109);
        }

        [Fact]
        public void KalmanFilter_InRenvitraDriver_FiltersEachPixelWithItsOwnState()
        {
            RENVITRA_KalmanFilter.Instance.InitKalmanFilter();
            int[] noise = { 12, -9, 15, -14, 6, -11, 13, -7, 10, -15 };
            ushort[] distances = new ushort[9600];

            // 30 depth frames, then 30 depth and amplitude frames on a new connection
            for (int frame = 0; frame < 60; ++frame)
            {
                Array.Fill(distances, (ushort)(1000 + noise[frame % noise.Length]));
                if (frame % 30 == 0)
                {
                    // Frames 0 and 30 reset the driver, the second time just before the switch to
                    // depth-and-amplitude packets.
                    RENVITRA_Driver.InitDataControl();
                }

                byte[] packet = frame < 30 ? SensorPackets.Packet3D(0, 0, distances) : SensorPackets.Packet3D(0, 0, distances, new byte[9600]);
                // The frame is passed as built, without the parser; index 5 is its payload header,
                // after three sync bytes and two length bytes.
                RENVITRA_Driver.CheckBufferStatus(packet, packet[5]);
                if (frame < 30)
                {
                    RENVITRA_Driver.GetDistanceArray3D(ref packet, true);
                }
                else
                {
                    RENVITRA_Driver.GetDistanceAndAmplitudeArray3D(ref packet, true);
                }

                if (frame == 29 || frame == 59)
                {
                    // Frame 59 checks that the filter also settles on the depth-and-amplitude
                    // path.
                    Assert.InRange(RENVITRA_Driver.distance_buffer_3d[9599], 997, 1003);
                }
            }
        }
    }
}
