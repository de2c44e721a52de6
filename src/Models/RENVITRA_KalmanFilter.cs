/*
 * Wraps a native Kalman filter through one lazily created shared instance that holds a static
 * native handle. InitKalmanFilter must run before ApplyKalmanFiltering; it creates the native
 * object once and sizes it for ARRAY_X * ARRAY_Y pixels. ApplyKalmanFiltering filters one value
 * per pixel index. Values at or above INVALID_DATA_3D pass through unchanged. When the filtered
 * result strays 40 or more from the raw value, that pixel's native state is reset to the raw
 * value, which is returned instead.
 */
using System;
using System.Runtime.InteropServices;

namespace Viewer_D2.Models
{
    public class RENVITRA_KalmanFilter
    {
        /// <summary>
        /// Zero means the native object has not been created yet; InitKalmanFilter replaces it only
        /// in that case.
        /// </summary>
        private static nint pKalman = IntPtr.Zero;
        static readonly Lazy<RENVITRA_KalmanFilter> generic_lazy = new Lazy<RENVITRA_KalmanFilter>(() => new RENVITRA_KalmanFilter());
        
        [DllImport(@".\Models\Dynamic_Resources\kalman_filter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint MakeInstance();

        [DllImport(@".\Models\Dynamic_Resources\kalman_filter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Kalman_init(nint kalman, ushort size);

        [DllImport(@".\Models\Dynamic_Resources\kalman_filter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Kalman_reinit(nint kalman, Int16 index, Int16 raw_data);

        [DllImport(@".\Models\Dynamic_Resources\kalman_filter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Kalman_Run(nint kalman, Int16 data, Int16 index);

        public static RENVITRA_KalmanFilter Instance
        {
            get { return generic_lazy.Value; }
        }

        public void InitKalmanFilter()
        {
            if (pKalman == IntPtr.Zero)
            {
                pKalman = MakeInstance();
                Kalman_init(pKalman, (ushort)(VIEWER_Const.ARRAY_X * VIEWER_Const.ARRAY_Y)); 
            }
        }

        public ushort ApplyKalmanFiltering(ushort buffer_index, ushort data)
        {
            ushort kalman_filtered_data;

            if (data < D2_Const.INVALID_DATA_3D)
            {
                // The 12-bit values unpacked by RENVITRA_Driver are at most 4095, so they fit in
                // Int16, as do the indices of a grid of up to 32767 pixels.
                int distance = Kalman_Run(pKalman, (Int16)data, (Int16)buffer_index);
                // For raw 1000, a filtered 1030 differs by 30 and is returned. A filtered 1050
                // differs by 50, so the pixel is re-seeded and 1000 is returned.
                if (Math.Abs(distance - data) < 40)
                {
                    kalman_filtered_data = (ushort)distance;
                }
                else
                {
                    Kalman_reinit(pKalman, (Int16)buffer_index, (Int16)data);
                    kalman_filtered_data = data;
                }
            }
            else
            {
                kalman_filtered_data = data;
            }

            return kalman_filtered_data;
        }
    }
}
