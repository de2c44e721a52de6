using System.Drawing;

namespace Viewer_D2.Models
{
    // Values of the viewer's screens
    public class VIEWER_Const
    {
        public const double HALF_ANGLE = 180;

        // 3D frame size (RENVITRA_Driver, RENVITRA_OpenCV, RENVITRA_KalmanFilter)
        public const int ARRAY_X = 160;
        public const int ARRAY_Y = 60;

        public static readonly Color ADC_OVERFLOW_COLOR = Color.Magenta;
        public static readonly Color SATURATION_COLOR = Color.White;

        // 2D canvas (965 x 516): the graph centre is (482, 516 - EMPTY_SPACE)
        public const int EMPTY_SPACE = 30;
        public const int DISTANCE_DIFFERENCE_2D = 100;
        public const int PIXEL_MAX_DISTANCE = 8000;
    }
}
