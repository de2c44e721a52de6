using System;

namespace Viewer_D2.Models
{
    // Sensor values of the 2D/3D ToF LiDAR D2
    public class D2_Const
    {
        // 3D frame: 160 x 60 pixels over 120 x 65 degrees
        public const int MAX_X_ANGLE_DIRECTION = 160;
        public const int MAX_Y_ANGLE_DIRECTION = 60;
        public const double HORIZONTAL_ANGLE = 120;
        public const double VERTICAL_ANGLE = 65;

        // Focal length in pixels: atan(80 / FOCAL_LENGTH_3D) is the half horizontal field of view (60 degrees)
        public static readonly double FOCAL_LENGTH_3D = (MAX_X_ANGLE_DIRECTION / 2) / Math.Tan(DataConverter.ConvertDegreeToRadian(HORIZONTAL_ANGLE / 2));

        // 2D scan: 161 distances, 0.75 degree steps from -60 to +60 degrees
        public const double ANGLE_INCREMENT_2D = 0.75;
        public const double DISTANCE_MAX_VALUE_2D = 8000;
        public const int DISTANCE_DIVISOR_2D = 1000;

        // 2D values of 16000 and above are error codes
        public const int INVALID_DATA_2D = 16000;
        public const int LOW_AMPLITUDE_2D = 16001;
        public const int ADC_OVERFLOW_2D = 16002;
        public const int SATURATION_VALUE_2D = 16003;
        public const int BAD_PIXEL_2D = 16004;

        // 3D values of 4080 and above are error codes
        public const double DISTANCE_MAX_VALUE_3D = 2000;
        public const int INVALID_DATA_3D = 4080;
        public const int ADC_OVERFLOW_3D = 4082;
        public const int SATURATION_VALUE_3D = 4083;

        // Requests: 0x5A 0x77 0xFF, payload length LSB, MSB, payload header, data, checksum
        public static readonly byte[] RUN_DUAL_SEND = new byte[] { 0x5A, 0x77, 0xFF, 0x02, 0x00, 0x07, 0x00, 0x00 };
        public static readonly byte[] STOP_SEND = new byte[] { 0x5A, 0x77, 0xFF, 0x02, 0x00, 0x02, 0x00, 0x00 };
    }
}
