/*
 * Holds process-wide static state for decoding sensor packets into distance, amplitude and
 * point-cloud buffers, and for switching between two receive buffers. CheckBufferStatus must see a
 * packet of each kind before the matching GetDistance method runs, because it reads the length
 * field, sets the packet and data lengths, and allocates the output arrays. InitDataControl clears
 * the checked flags so that the next packet sizes everything again. The decoders skip a 6-byte
 * frame, read a little-endian timestamp and temperature, and unpack the values. 2D values are
 * 16-bit each, 3D values are packed 12-bit pairs, and 3D values can pass through the shared
 * KalmanFiltering instance.
 */
using OpenCvSharp.Flann;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace Viewer_D2.Models
{
    public class DistanceProcessor
    {
        /// <summary>
        /// The marshalled array is declared with SizeConst 25000, the same size as first_packet and
        /// second_packet.
        /// </summary>
        [DllImport(@".\Models\Dynamic_Resources\RenvitraParser.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern byte RenvitraParser([MarshalAs(UnmanagedType.LPArray, SizeConst = 25000)] byte[] command_buffer, byte packet_data);

        // current packet data length
        public static int DATA_LENGTH_2D;
        /// <summary>
        /// PACKET_LENGTH_* is the full frame size (length field plus 6), and DATA_LENGTH_* is the
        /// number of values in it. Both stay unset until CheckBufferStatus sees the matching packet
        /// type.
        /// </summary>
        public static int PACKET_LENGTH_2D;
        public static int DATA_LENGTH_3D;
        public static int PACKET_LENGTH_3D;

        public static bool hasCheckedBuffer2D = false;
        public static bool hasCheckedBuffer3D = false;
        public static bool hasDepthData2D = false;
        public static bool hasDepthData3D = false;
        public static bool hasDepthAndAmplitudeData3D = false;

        /// <summary>
        /// Temperatures are read as signed 16-bit values and timestamps as unsigned ones, and each
        /// decoded frame overwrites them.
        /// </summary>
        public static short temperature_mode_2d;
        public static short temperature_mode_3d;
        public static ushort timestamp_mode_2d;
        public static ushort timestamp_mode_3d;
        public static byte frame_rate_2d = 0;
        public static byte frame_rate_3d = 0;

        // INPUT BUFFERS
        public static byte[] first_packet = new byte[25000];   // first buffer
        public static byte[] second_packet = new byte[25000];   // second buffer, for Double Buffering

        // DISTANCE BUFFERS
        //  3D : 9600 Distance datas(2bytes).
        public static UInt16[] distance_buffer_2d;
        /// <summary>
        /// The distance, amplitude and point-cloud arrays stay null until CheckBufferStatus
        /// allocates them, so decoding before that throws.
        /// </summary>
        public static UInt16[] distance_buffer_3d;
        public static double[] distance_buffer_pointcloud3d;

        public static byte[] amplitude_buffer_3d;

        // _double_buffer_index : Double buffering index. (0 for buffer_1, 1 for buffer_2)
        private static byte _double_buffer_index = 0;

        // Double Buffering related flags
        private static bool _usingFirstBuffer = false;
        private static bool _usingSecondBuffer = false;

        /// <summary>
        /// Clearing the checked flags makes the next CheckBufferStatus call recompute the lengths
        /// and replace the buffers with new arrays.
        /// </summary>
        public static void InitDataControl()
        {
            hasCheckedBuffer2D = false;
            hasCheckedBuffer3D = false;

            Logger.allowWriteCurrentTimeLog = false;
        }

        // get distance values
        public static void GetDistanceArray2D(ref byte[] received_buffer_2d)
        {
            byte _low_data_value, _high_data_value;
            int array_index = 0;

            // extract packet data area
            byte[] packet_data = new byte[PACKET_LENGTH_2D - 6]; // exclude header and tailer
            // Copies, from offset 6, exactly as many bytes as the packet's length field gave,
            // since PACKET_LENGTH_2D is that field plus 6.
            Array.Copy(received_buffer_2d, 6, packet_data, 0, packet_data.Length);

            // extract timestamp
            timestamp_mode_2d = (UInt16)(((packet_data[1] & 0xff) << 8) | (packet_data[0]));

            // extract temperature data
            temperature_mode_2d = (Int16)(((packet_data[3] & 0xff) << 8) | (packet_data[2]));

            // extract min_sensor_pixel ~ max_sensor_page data area(Little Endian)
            for (UInt16 i = 4; i < (packet_data.Length-1); i += 2)
            {
                // Values start after the 4 bytes of timestamp and temperature. With a length field
                // of 324 there are 160 pairs, matching DATA_LENGTH_2D = 324/2 - 2. The Length - 1
                // bound skips a trailing odd byte.
                _low_data_value = packet_data[i];
                _high_data_value = packet_data[i + 1];

                distance_buffer_2d[array_index++] = (UInt16)((_high_data_value & 0xff) << 8 | _low_data_value);
            }
        }

        // get distance values
        public static void GetDistanceArray3D(ref byte[] received_buffer_3d, bool enable_kalman_filter)
        {
            byte _first_byte, _second_byte, _third_byte;
            UInt16 _first_distance_value, _second_distance_value;
            UInt16 array_index = 0;

            // extract packet data area
            byte[] packet_data = new byte[PACKET_LENGTH_3D - 6]; // exclude header and tailer
            Array.Copy(received_buffer_3d, 6, packet_data, 0, packet_data.Length);

            // extract timestamp
            timestamp_mode_3d = (UInt16)(((packet_data[1] & 0xff) << 8) | (packet_data[0]));

            // extract temperature data
            temperature_mode_3d = (Int16)(((packet_data[3] & 0xff) << 8) | (packet_data[2])); // This Temperature value is x10.

            // extract distance data area(Big Endian)
            for (UInt16 i = 4; i < (packet_data.Length - 1); i += 3) // 3 bytes for 2 Distance Values
            {
                // Three bytes carry two 12-bit values. The first is byte0 followed by the top
                // nibble of byte1, and the second is the low nibble of byte1 followed by byte2.
                // For 0x12 0x34 0x56 that gives 0x123 (291) and 0x456 (1110).
                _first_byte = packet_data[i];
                _second_byte = packet_data[i + 1];
                _third_byte = packet_data[i + 2];

                _first_distance_value = (UInt16)((_first_byte << 4) | (_second_byte >> 4));
                _second_distance_value = (UInt16)(((_second_byte & 0xf) << 8) | _third_byte);

                if (enable_kalman_filter)
                {
                    // C# evaluates the element index before the right side, so the slot written
                    // and the index passed to the filter are the same value, and array_index
                    // advances once per line. Every value must fit the 9600-entry buffer.
                    distance_buffer_3d[array_index] = KalmanFiltering.Instance.ApplyKalmanFiltering(array_index++, _first_distance_value);
                    distance_buffer_3d[array_index] = KalmanFiltering.Instance.ApplyKalmanFiltering(array_index++, _second_distance_value);
                }
                else
                {
                    distance_buffer_3d[array_index++] = _first_distance_value;
                    distance_buffer_3d[array_index++] = _second_distance_value;
                }
            }
        }

        public static void GetDistanceAndAmplitudeArray3D(ref byte[] received_buffer_3d, bool enable_kalman_filter)
        {
            byte _first_byte, _second_byte, _third_byte, _low_amplitude_value, _high_amplitude_value;
            UInt16 _first_distance_value, _second_distance_value;
            UInt16 array_index = 0;
            UInt16 amplitude_index = 0;

            // extract packet data area
            byte[] packet_data = new byte[PACKET_LENGTH_3D - 6]; // exclude header and tailer
            Array.Copy(received_buffer_3d, 6, packet_data, 0, packet_data.Length);

            // extract timestamp
            timestamp_mode_3d = (UInt16)(((packet_data[1] & 0xff) << 8) | (packet_data[0]));

            // extract temperature data
            temperature_mode_3d = (Int16)(((packet_data[3] & 0xff) << 8) | (packet_data[2])); // This Temperature value is x10.

            // extract distance data area(Big Endian)
            for (UInt16 i = 4; i < (packet_data.Length - 1); i += 5) // 5 bytes for 2 Distance Values and 2 Amplitude Values
            {
                // Each 5-byte group holds the same packed pair of 12-bit distances followed by two
                // amplitude bytes. These bytes are copied unchanged and in order, so
                // amplitude_buffer_3d fills at the same rate as distance_buffer_3d.
                _first_byte = packet_data[i];
                _second_byte = packet_data[i + 1];
                _third_byte = packet_data[i + 2];
                _low_amplitude_value = packet_data[i + 3];
                _high_amplitude_value = packet_data[i + 4];

                _first_distance_value = (UInt16)((_first_byte << 4) | (_second_byte >> 4));
                _second_distance_value = (UInt16)(((_second_byte & 0xf) << 8) | _third_byte);

                if (enable_kalman_filter)
                {
                    distance_buffer_3d[array_index] = KalmanFiltering.Instance.ApplyKalmanFiltering(array_index++, _first_distance_value);
                    distance_buffer_3d[array_index] = KalmanFiltering.Instance.ApplyKalmanFiltering(array_index++, _second_distance_value);
                }
                else
                {
                    distance_buffer_3d[array_index++] = _first_distance_value;
                    distance_buffer_3d[array_index++] = _second_distance_value;
                }

                amplitude_buffer_3d[amplitude_index++] = _low_amplitude_value;
                amplitude_buffer_3d[amplitude_index++] = _high_amplitude_value;

            }
        }

        /// <summary>
        /// packet_data is the whole frame here, and bytes 3 and 4 are its little-endian length
        /// field. Only the first packet of each kind after InitDataControl sets the sizes. Later
        /// packets are decoded with the stored length.
        /// </summary>
        public static void CheckBufferStatus(byte[] packet_data, byte packet_header_type)
        {
            switch(packet_header_type)
            {
                case (byte)PACKET_TYPE_Const.DISTANCE_INFO_PACKET:
                    if (hasCheckedBuffer2D == false)
                    {
                        PACKET_LENGTH_2D = packet_data[4] << 8 | packet_data[3];
                        // The payload holds 4 bytes of timestamp and temperature plus 2 bytes per
                        // value, so a length field of 324 gives 324/2 - 2 = 160 values.
                        DATA_LENGTH_2D = (Int32)(PACKET_LENGTH_2D / 2.0) - 2;
                        PACKET_LENGTH_2D += 6; // total packet length = packet header + packet length + packet data + packet tailer

                        Debug.WriteLine($"[2D] DATA BUFFER SET-UP COMPLETED >> {PACKET_LENGTH_2D}, {DATA_LENGTH_2D}");

                        // INITIALIZE DATA BUFFER
                        distance_buffer_2d = new UInt16[DATA_LENGTH_2D];

                        hasCheckedBuffer2D = true;
                    }
                    break;
                case (byte)PACKET_TYPE_Const.DISTANCE_SELECTIVE_PACKET:
                // Selective and amplitude packets share one 3D setup, so whichever arrives first
                // fixes PACKET_LENGTH_3D for both.
                case (byte)PACKET_TYPE_Const.DISTANCE_AMPLITUDE_INFO_PACKET:
                    if (hasCheckedBuffer3D == false)
                    {
                        PACKET_LENGTH_3D = packet_data[4] << 8 | packet_data[3];

                        // For 2D Distance and 1D Amplitude,
                        DATA_LENGTH_3D = 9600;
                        // The 3D value count is 9600 whatever the length field says, and the
                        // point-cloud array gets three doubles per value.
                        PACKET_LENGTH_3D += 6;

                        Debug.WriteLine($"[3D] DATA BUFFER SET-UP COMPLETED >> {PACKET_LENGTH_3D}, {DATA_LENGTH_3D}");

                        // INITIALIZE DATA_LENGTH_3D
                        distance_buffer_3d = new UInt16[9600];
                        amplitude_buffer_3d = new Byte[9600];
                        distance_buffer_pointcloud3d = new double[9600 * 3];

                        hasCheckedBuffer3D = true;
                    }
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Returns the buffer chosen by _double_buffer_index. That choice only changes when
        /// ToggleBufferIndex runs.
        /// </summary>
        public static byte[] GetCurrentPacketData()
        {
            if (_double_buffer_index == 0)
            {
                return first_packet;
            }
            else
            {
                return second_packet;
            }
        }

        /// <summary>
        /// Only the flag of the currently selected buffer is checked.
        /// </summary>
        public static bool IsBufferInUse()
        {
            return (_double_buffer_index == 0 && _usingFirstBuffer) || (_double_buffer_index == 1 && _usingSecondBuffer);
        }

        /// <summary>
        /// Marking and unmarking act on whichever buffer is selected at call time. A toggle between
        /// the two calls therefore leaves one buffer's flag set and clears the other's.
        /// </summary>
        public static void MarkBufferAsInUse()
        {
            if (_double_buffer_index == 0)
            {
                _usingFirstBuffer = true;
            }
            else
            {
                _usingSecondBuffer = true;
            }
        }

        public static void MarkBufferAsNotInUse()
        {
            if (_double_buffer_index == 0)
            {
                _usingFirstBuffer = false;
            }
            else
            {
                _usingSecondBuffer = false;
            }
        }

        // toggle buffer index (for double buffering)
        public static void ToggleBufferIndex()
        {
            if (_double_buffer_index == 0)
            {
                _double_buffer_index = 1;
            }
            else
            {
                _double_buffer_index = 0;
            }
        }
    }
}
