/*
 * Runs MainViewModel's connect command against a pseudo-terminal that acts as the sensor. The
 * tests check the bytes sent on connect and disconnect, that bad port settings leave the port
 * closed, and that packets written by the fake sensor reach the static buffers and raise their
 * flags. The connect command toggles: one call opens the port and sends the run request, and the
 * next sends the stop request and closes it. The serial port is a shared singleton, so each test
 * leaves it closed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Viewer_D2.Models;
using Viewer_D2.ViewModels;
using Xunit;

namespace Viewer_D2.Tests
{
    public class MainViewModelTests
    {
        /// <summary>
        /// The last byte is the XOR of the bytes from index 3, 0x02 ^ 0x00 ^ 0x07 ^ 0x00 = 0x05;
        /// for STOP the same XOR gives 0x00.
        /// </summary>
        private static readonly byte[] RUN_DUAL = { 0x5A, 0x77, 0xFF, 0x02, 0x00, 0x07, 0x00, 0x05 };
        private static readonly byte[] STOP = { 0x5A, 0x77, 0xFF, 0x02, 0x00, 0x02, 0x00, 0x00 };

        /// <summary>
        /// Polls every 10 ms for up to 5 s and returns quietly on timeout, leaving the following
        /// Assert to report the failure.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition() && waited.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void Connect_SendsRun_ConnectAgainStopsAndCloses_WrongPortStaysClosed()
        {
            using PseudoTerminal sensor = new PseudoTerminal();
            MainViewModel main_view_model = new MainViewModel { PortName_Text = sensor.PortName };

            main_view_model.ConnectCommand.Execute(null);
            Assert.True(SerialUart.Instance.IsOpened());
            // Read returns only after the port has been quiet for 500 ms, so it captures the whole
            // request.
            Assert.Equal(RUN_DUAL, sensor.Read());

            main_view_model.ConnectCommand.Execute(null);
            Assert.False(SerialUart.Instance.IsOpened());
            Assert.Equal(STOP, sensor.Read());

            main_view_model.PortName_Text = "/dev/no-such-port";
            // Opening a nonexistent port must fail without throwing and leave the port closed.
            main_view_model.ConnectCommand.Execute(null);
            Assert.False(SerialUart.Instance.IsOpened());

            main_view_model.PortName_Text = sensor.PortName;
            main_view_model.Baudrate_Text = "";
            // An empty baud rate must also keep the port closed, even with a valid port name.
            main_view_model.ConnectCommand.Execute(null);
            Assert.False(SerialUart.Instance.IsOpened());
        }

        [Fact]
        public void CloseAfterTheSensorIsUnplugged_StillClosesThePort()
        {
            PseudoTerminal sensor = new PseudoTerminal();
            // OpenSerialPort itself toggles: a second call while the port is open takes the
            // closing path.
            SerialUart.Instance.OpenSerialPort(sensor.PortName, "3000000");
            Assert.True(SerialUart.Instance.IsOpened());

            // the stop request can't be written any more: connecting again still closes the port
            sensor.Dispose();
            SerialUart.Instance.OpenSerialPort(sensor.PortName, "3000000");
            Assert.False(SerialUart.Instance.IsOpened());
        }

        [Fact]
        public void ReceivedPackets_ReachTheBuffers_AndRaiseTheirFlags()
        {
            using PseudoTerminal sensor = new PseudoTerminal();
            MainViewModel main_view_model = new MainViewModel { PortName_Text = sensor.PortName };
            main_view_model.ConnectCommand.Execute(null);
            // Drains the run request so that later reads see only new output.
            sensor.Read();

            try
            {
                // Clearing the flags first means only the packets below can set them.
                DistanceProcessor.hasDepthData2D = DistanceProcessor.hasDepthData3D = DistanceProcessor.hasDepthAndAmplitudeData3D = false;

                byte[] bad_packet = SensorPackets.Packet2D(1, 1, SensorPackets.Distances(161, 500, 3, 1000));
                // Every bit of the checksum is flipped, so after 300 ms the 2D flag must still be
                // false.
                bad_packet[bad_packet.Length - 1] ^= 0xFF;
                sensor.Write(bad_packet);
                Thread.Sleep(300);
                Assert.False(DistanceProcessor.hasDepthData2D);

                ushort[] distances_2d = SensorPackets.Distances(161, 500, 3, 1000);
                sensor.Write(SensorPackets.Packet2D(1, 1, distances_2d));
                WaitFor(() => DistanceProcessor.hasDepthData2D);
                Assert.True(DistanceProcessor.hasDepthData2D);
                Assert.Equal(distances_2d, DistanceProcessor.distance_buffer_2d);

                ushort[] distances_3d = SensorPackets.Distances(9600, 100, 7, 1900);
                sensor.Write(SensorPackets.Packet3D(2, 2, distances_3d));
                WaitFor(() => DistanceProcessor.hasDepthData3D);
                Assert.True(DistanceProcessor.hasDepthData3D);
                Assert.Equal(distances_3d, DistanceProcessor.distance_buffer_3d);

                // depth and amplitude come on a new connection: it sizes the 3D buffers again
                main_view_model.ConnectCommand.Execute(null);
                // The second call opens the port again; the Read below drains both the stop
                // request and the run request.
                main_view_model.ConnectCommand.Execute(null);
                sensor.Read();
                byte[] amplitudes = new byte[9600];
                Array.Fill(amplitudes, (byte)77);
                sensor.Write(SensorPackets.Packet3D(3, 3, distances_3d, amplitudes));
                WaitFor(() => DistanceProcessor.hasDepthAndAmplitudeData3D);
                Assert.True(DistanceProcessor.hasDepthAndAmplitudeData3D);
                Assert.Equal(amplitudes, DistanceProcessor.amplitude_buffer_3d);
            }
            finally
            {
                // Closes the shared port even when an assert fails.
                SerialUart.Instance.CloseSerialPort();
            }
        }
    }
}
