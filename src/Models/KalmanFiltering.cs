using System;
using System.Diagnostics.Contracts;
using System.Runtime.InteropServices;

namespace Viewer_D2.Models
{
    // PC-2D에서 Kalman Filter 기능을 지원하려면 정확도 향상을 위해 Sensor Calibration에 심혈을 기울일 필요가 있음.
    // 현재 구현된 KalmanFiltering 기능은 새로운 입력이 들어올 때마다 [마지막 프레임의 중첩된 출력값 + 측정오차(R)]을
    // [현재 입력 프레임의 입력값 + 측정오차(R)] 으로 나눈 결과를 Output으로 반환하게 되는데
    // Proc Q, Meas R, Estimate Initial Error를 튜닝해가면서 최대한 안정적인 범위 내에서 Kalman Filter 기능이 수행될 수 있도록 최적화시키는 것이 중요함.
    // 1. Range Error가 60mm라는 가정 하에서 현재는 [+-40mm]의 값을 1개의 인덱스에 한하여 허용중.
    // 2. 보정할 Frame 수가 적을 수록 딜레이는 짧지만 화면의 노이즈가 증가
    // 3. 보정할 Frame 수가 클수록 이전 프레임과 다음 프레임의 값을 많이 참고할수록 딜레이가 발생하거나 출력이 초기화되는 이슈가 커짐음.
    // 4. 결론적으로 PC-2D에서는 Kalman Filter 기능을 지원하기 어려워보임.
    //    단, 단시간 내에 하나의 인덱스에서 +-40mm 이상의 오차가 발생하면 출력 노이즈를 덜 발생시키게 하도록 초기화하는 방식이라면 화면에 갑자기 튀는 값을 조금 막을 수는 있으나 한계가 명확함. 
    public class KalmanFiltering
    {
        #region [Declare DLL functions & Values]
        private static IntPtr pKalman = IntPtr.Zero;

        [DllImport(@".\Models\Dynamic_Resources\kalman_filter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr MakeInstance();

        [DllImport(@".\Models\Dynamic_Resources\kalman_filter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Kalman_init(IntPtr kalman, ushort size);

        [DllImport(@".\Models\Dynamic_Resources\kalman_filter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Kalman_reinit(IntPtr kalman, Int16 index, Int16 raw_data);

        [DllImport(@".\Models\Dynamic_Resources\kalman_filter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 Kalman_Run(IntPtr kalman, Int16 data, Int16 index);
        #endregion

        private static readonly Lazy<KalmanFiltering> generic_lazy = new Lazy<KalmanFiltering>(() => new KalmanFiltering());

        #region [Declare Property]
        public static KalmanFiltering Instance { get { return generic_lazy.Value; } }
        #endregion

        #region [Declare Method]
        public void InitKalmanFilter()
        {
            if (pKalman == IntPtr.Zero)
            {
                pKalman = MakeInstance();
                Kalman_init(pKalman, 9600);
            }
        }
        public ushort ApplyKalmanFiltering(ushort buffer_index, ushort data)
        {
            ushort usOutputValue;

            if (data < D2_Const.INVALID_DATA_3D)
            {
                Int32 OutputValue = Kalman_Run(pKalman, (Int16)data, (Int16)buffer_index);

                if (Math.Abs(OutputValue - data) < 40)
                {
                    usOutputValue = (ushort)OutputValue;
                }
                else
                {
                    Kalman_reinit(pKalman, (Int16)buffer_index, (Int16)data);
                    usOutputValue = data;
                }
            }
            else
            {
                usOutputValue = data;
            }

            return usOutputValue;
        }
        #endregion
    }
}
