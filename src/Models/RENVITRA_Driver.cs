/*
 * Holds static state for decoding sensor packets into depth and amplitude arrays.
 * CheckBufferStatus must run first for each mode. It reads a 16-bit little-endian length from
 * packet bytes 3 and 4, stores that length plus the 6 header bytes as the full packet length, and
 * allocates the buffers once, guarded by the hasCheckedBuffer flags that InitDataControl clears to
 * force re-sizing. Each Get... method then copies the payload that follows the 6-byte header and
 * reads timestamp and temperature from its first four bytes. It unpacks the remaining bytes into
 * distance_buffer_2d, or into distance_buffer_3d and amplitude_buffer_3d, optionally passing 3D
 * values through the Kalman filter singleton.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Viewer_D2.Models
{
    public class RENVITRA_Driver
    {
        // 2D Depth Only
        public static int DATA_LENGTH_2D;
        /// <summary>
        /// Full packet length including the 6 header bytes, as set by CheckBufferStatus; the Get
        /// methods size their payload copy as this minus 6.
        /// </summary>
        public static int PACKET_LENGTH_2D;

        // 3D Depth Only
        public static int DATA_LENGTH_3D;
        public static int PACKET_LENGTH_3D;

        public static short temperature_mode_2d;
        public static short temperature_mode_3d;

        public static short timestamp_mode_2d;
        public static short timestamp_mode_3d;

        // Depth Image & Frame_Rate Check Logic
        public static bool hasCheckedBuffer2D = false;
        public static bool hasCheckedBuffer3D = false;

        public static bool hasDepthData2D = false;
        public static bool hasDepthData3D = false;
        public static bool hasDepthAndAmplitudeData3D = false;
        public static byte frame_rate_2d = 0;
        public static byte frame_rate_3d = 0;

        /// <summary>
        /// Both arrays are 25000 bytes long, matching the SizeConst with which RenvitraParser's
        /// buffer argument is marshaled.
        /// </summary>
        public static byte[] first_packet = new byte[25000];
        public static byte[] second_packet = new byte[25000];
        
        // 2D Buffer(Depth)
        public static ushort[] distance_buffer_2d;
        
        // 3D Buffer(Depth and Amplitude)
        public static ushort[] distance_buffer_3d;
        public static byte[] amplitude_buffer_3d;
        
        [DllImport(@".\Models\Dynamic_Resources\RenvitraParser.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern byte RenvitraParser([MarshalAs(UnmanagedType.LPArray, SizeConst = 25000)] byte[] _command_buffer, byte packet_data);

        // Init Data Control
        public static void InitDataControl()
        {
            hasCheckedBuffer2D = false;
            hasCheckedBuffer3D = false;

            // Besides re-arming buffer sizing, this turns off Logger's current-time logging.
            Logger.allowWriteCurrentTimeLog = false;
        }

        // Depth Only(#1 3ch Data)
        public static void GetDistanceArray2D(ref byte[] _received_buffer_2d)
        {
            byte lower_byte, upper_byte;
            byte array_index = 0;

            // PACKET_LENGTH_2D must already be set by CheckBufferStatus; packet_data then holds
            // exactly the length field's byte count.
            byte[] packet_data = new byte[PACKET_LENGTH_2D - 6];
            System.Array.Copy(_received_buffer_2d, 6, packet_data, 0, packet_data.Length);

            // Little-endian: payload bytes 0x34, 0x12 give 0x1234.
            timestamp_mode_2d = (short)((packet_data[1] << 8) & 0XFF00 | packet_data[0]);
            temperature_mode_2d = (short)((packet_data[3] << 8) & 0XFF00 | packet_data[2]);

            // Reads two-byte values from index 4 onward. With a length field of 10, idx takes 4, 6
            // and 8, giving 3 values, which equals DATA_LENGTH_2D = 10/2 - 2. The bound idx <
            // Length - 1 keeps idx + 1 in range.
            for (ushort idx = 4; idx < packet_data.Length - 1; idx += 2)
            {
                lower_byte = packet_data[idx];
                upper_byte = packet_data[idx + 1];
                distance_buffer_2d[array_index++] = (ushort)((upper_byte << 8) & 0XFF00 | lower_byte);
            }
        }

        // Depth Only(#5 4ch Data)
        public static void GetDistanceArray3D(ref byte[] _received_buffer_3d, bool _enable_kalman_filter)
        {
            byte lower_byte, middle_byte, upper_byte;
            ushort distance_value1, distance_value2;
            ushort array_index = 0;

            byte[] packet_data = new byte[PACKET_LENGTH_3D - 6];
            System.Array.Copy(_received_buffer_3d, 6, packet_data, 0, packet_data.Length);
            
            timestamp_mode_3d = (short)((packet_data[1] << 8) & 0XFF00 | packet_data[0]);
            temperature_mode_3d = (short)((packet_data[3] << 8) & 0XFF00 | packet_data[2]);

            // Distance Data(12Bits) Extraction with PARSING from Raw 3ch Data
            // [8Bits] | [4Bits] + [4Bits] | [8Bits]
            for (ushort idx = 4; idx < packet_data.Length - 1; idx += 3)
            {
                lower_byte = packet_data[idx];
                middle_byte = packet_data[idx + 1];
                upper_byte = packet_data[idx + 2];
                distance_value1 = (ushort)((lower_byte << 4) | (middle_byte >> 4));
                distance_value2 = (ushort)(((middle_byte & 0x0F) << 8) | upper_byte);
                
                /* Kalman Filter Logic */
                if (_enable_kalman_filter)
                {
                    // C# evaluates the left-hand element index before the right side, so the store
                    // and the filter call both use the same index, and array_index advances by one
                    // only afterwards.
                    distance_buffer_3d[array_index] = RENVITRA_KalmanFilter.Instance.ApplyKalmanFiltering(array_index++, distance_value1);
                    distance_buffer_3d[array_index] = RENVITRA_KalmanFilter.Instance.ApplyKalmanFiltering(array_index++, distance_value2);                    
                }
                else
                {
                    distance_buffer_3d[array_index++] = distance_value1;
                    distance_buffer_3d[array_index++] = distance_value2;
                }
            }
        }

        // Depth + Amplitude(#8 5ch Data)
        public static void GetDistanceAndAmplitudeArray3D(ref byte[] _received_buffer_3d, bool _enable_kalman_filter)
        {
            byte lower_byte1, middle_byte1, upper_byte1;
            byte first_amplitude, second_amplitude;
            ushort distance_value1, distance_value2;
            ushort array_index = 0, amplitude_index = 0;

            byte[] packet_data = new byte[PACKET_LENGTH_3D - 6];
            System.Array.Copy(_received_buffer_3d, 6, packet_data, 0, packet_data.Length);
            
            timestamp_mode_3d = (short)((packet_data[1] << 8) & 0XFF00 | packet_data[0]);
            temperature_mode_3d = (short)((packet_data[3] << 8) & 0XFF00 | packet_data[2]);

            // Each 5-byte group holds three packed distance bytes, unpacked as in
            // GetDistanceArray3D, followed by the amplitude bytes for those same two pixels.
            for (ushort idx = 4; idx < packet_data.Length - 1; idx += 5)
            {
                lower_byte1 = packet_data[idx];
                middle_byte1 = packet_data[idx + 1];
                upper_byte1 = packet_data[idx + 2];
                first_amplitude = packet_data[idx + 3];
                second_amplitude = packet_data[idx + 4];
                distance_value1 = (ushort)((lower_byte1 << 4) | ((middle_byte1 >> 4)));
                distance_value2 = (ushort)(((middle_byte1 & 0x0F) << 8) | upper_byte1);

                /* Kalman Filter Logic */
                if (_enable_kalman_filter)
                {
                    distance_buffer_3d[array_index] = RENVITRA_KalmanFilter.Instance.ApplyKalmanFiltering(array_index++, distance_value1);
                    distance_buffer_3d[array_index] = RENVITRA_KalmanFilter.Instance.ApplyKalmanFiltering(array_index++, distance_value2);
                }
                else
                {
                    distance_buffer_3d[array_index++] = distance_value1;
                    distance_buffer_3d[array_index++] = distance_value2;
                }
                
                // Save Amplitude Value
                amplitude_buffer_3d[amplitude_index++] = first_amplitude;
                amplitude_buffer_3d[amplitude_index++] = second_amplitude;
            }
        }
        
        // Depth Checking and Extracting Buffer Size Independently
        public static void CheckBufferStatus(byte[] _packet_data, byte _packet_header_type)
        {
            switch (_packet_header_type)
            {
                case (byte)PACKET_TYPE_Const.DISTANCE_INFO_PACKET:
                    if (!hasCheckedBuffer2D)
                    {
                        // Little-endian length field: byte 3 is low, byte 4 is high.
                        PACKET_LENGTH_2D = (_packet_data[4] << 8) | _packet_data[3];
                        // Halves the byte count and subtracts the two timestamp and temperature
                        // words; a length of 644 gives 320 distance values.
                        DATA_LENGTH_2D = (int)(PACKET_LENGTH_2D / 2.0) - 2;
                        PACKET_LENGTH_2D += 6;

                        System.Diagnostics.Debug.WriteLine($"[2D] DATA BUFFER SET-UP COMPLETED >> {PACKET_LENGTH_2D}, {DATA_LENGTH_2D}");

                        distance_buffer_2d = new ushort[DATA_LENGTH_2D];
                        hasCheckedBuffer2D = true;
                    }
                    break;
                
                // Both 3D packet types share one sizing. Whichever arrives first sets
                // PACKET_LENGTH_3D, and the other type does not change it until InitDataControl
                // clears the flag.
                case (byte)PACKET_TYPE_Const.DISTANCE_SELECTIVE_PACKET:
                case (byte)PACKET_TYPE_Const.DISTANCE_AMPLITUDE_INFO_PACKET:
                    if (!hasCheckedBuffer3D)
                    {
                        PACKET_LENGTH_3D = (_packet_data[4] << 8) | _packet_data[3];
                        // The 3D data length comes from the grid size, not from the packet length.
                        DATA_LENGTH_3D = VIEWER_Const.ARRAY_X * VIEWER_Const.ARRAY_Y;
                        PACKET_LENGTH_3D += 6;

                        System.Diagnostics.Debug.WriteLine($"[3D] DATA BUFFER SET-UP COMPLETED >> {PACKET_LENGTH_3D}, {DATA_LENGTH_3D}");
                        distance_buffer_3d = new ushort[VIEWER_Const.ARRAY_X * VIEWER_Const.ARRAY_Y];
                        amplitude_buffer_3d = new byte[VIEWER_Const.ARRAY_X * VIEWER_Const.ARRAY_Y];

                        hasCheckedBuffer3D = true;
                    }
                    break;
            }
        }
    }
}
