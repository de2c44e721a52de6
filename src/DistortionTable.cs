/*
 * Precomputes a unit direction for every sensor pixel, split into x, y and z factors, and scales
 * it by a measured distance to turn a pixel reading into a 3D point. The private constructor runs
 * InitLensTransform once. For each pixel it takes the radius from the array centre, converts it to
 * an image height in mm, and looks up the view angle in the JSD9200_810 height/angle table through
 * GetAngle and Interpolate. It then stores the sine and cosine parts. TransformPixel only reads
 * the three tables, so all lens work happens on the first access of Instance.
 */
using System;

using Viewer_D2.Models;

namespace Viewer_D2
{
    internal class DistortionTable
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the object once, even when several threads read
        /// Instance together, so the first caller pays for filling every table cell.
        /// </summary>
        public static DistortionTable Instance { 
            get
            {
                return generic_lazy.Value;
            }
        }

        /// <summary>
        /// Indexed [column, row]. For each pixel, the three tables together hold a vector of length
        /// one, since sin² split by x and y plus cos² sums to 1.
        /// </summary>
        private readonly double[,] _table_x = new double[D2_Const.MAX_X_ANGLE_DIRECTION, D2_Const.MAX_Y_ANGLE_DIRECTION];
        private readonly double[,] _table_y = new double[D2_Const.MAX_X_ANGLE_DIRECTION, D2_Const.MAX_Y_ANGLE_DIRECTION];
        private readonly double[,] _table_z = new double[D2_Const.MAX_X_ANGLE_DIRECTION, D2_Const.MAX_Y_ANGLE_DIRECTION];

        private static readonly Lazy<DistortionTable> generic_lazy = new Lazy<DistortionTable>(() => new DistortionTable());

        /// <summary>
        /// Zero centre offsets put the optical centre midway across the array, and the tables are
        /// full before Instance returns.
        /// </summary>
        private DistortionTable()
        {
            // Create Distortion data by JSD9200-810E Model
            InitLensTransform(JSD9200_810.PIXEL_REAL_SIZE, D2_Const.MAX_X_ANGLE_DIRECTION, D2_Const.MAX_Y_ANGLE_DIRECTION, 0, 0);
        }

        /// <summary>
        /// Both pixel indices must be below the table dimensions or the array access throws. For
        /// example, a distance of 1000 at a pixel whose angle is 0 gives (0, 0, 1000).
        /// </summary>
        public void TransformPixel(uint source_origin_x, uint source_origin_y, ushort source_origin_z, ref double destination_x, ref double destination_y, ref double destination_z)
        {
            destination_x = source_origin_z * (_table_x[source_origin_x, source_origin_y]);
            destination_y = source_origin_z * (_table_y[source_origin_x, source_origin_y]);
            destination_z = source_origin_z * (_table_z[source_origin_x, source_origin_y]);
        }

        /// <summary>
        /// Straight-line interpolation between (x0, y0) and (x1, y1). When both x values are equal
        /// the division would be by zero, so y0 is returned instead.
        /// </summary>
        private double Interpolate(double x_in, double x0, double y0, double x1, double y1)
        {
            if (Math.Abs(x1 - x0) < double.Epsilon)
            {
                return y0;
            }
            else
            {
                return ((x_in - x0) * (y1 - y0) / (x1 - x0) + y0);
            }
        }

        private double GetAngle(double x, double y, double sensor_point_size_mm)
        {
            double _angle = 0;
            // The radius in pixels times the pixel pitch gives the image height in mm, which is
            // the unit REAL_HEIGHT uses.
            double _height = sensor_point_size_mm * Math.Sqrt((x * x) + (y * y));

            // Scans every segment instead of stopping at the first hit, so a height equal to a
            // table point matches two segments, and both give the same angle. A height past the
            // last entry matches nothing and leaves the angle at 0. Example: pixel (-0.5, -0.5)
            // gives 0.02 * 0.7071 = 0.01414 mm, which lies between 0.009109 and 0.018221, so the
            // angle is about 0.649 + 0.552 * 0.649 ≈ 1.008 degrees.
            for (byte i = 1; i < JSD9200_810.DISTORTION_TABLE_SIZE; i++)
            {
                if ((_height >= JSD9200_810.REAL_HEIGHT[i - 1]) && (_height <= JSD9200_810.REAL_HEIGHT[i]))
                {
                    _angle = Interpolate(_height, JSD9200_810.REAL_HEIGHT[i - 1], JSD9200_810.Y_ANGLE[i - 1], JSD9200_810.REAL_HEIGHT[i], JSD9200_810.Y_ANGLE[i]);
                }
            }

            return _angle;
        }


        /// <summary>
        /// Constructs tables to compute Z, X and Y distance from distance measurements
        /// </summary>
        /// <param name="sensor_point_size_mm">Distance between two points in mm</param>
        /// <param name="sensor_width">SENSOR_WIDTH of the sensor</param>
        /// <param name="sensor_height">Sensor_Height of the sensor</param>
        /// <param name="center_point_offset_x">distance in pixel close or away from x reference point</param>
        /// <param name="center_point_offset_y">distance in pixel close or away from y reference point</param>
        private void InitLensTransform(double sensor_point_size_mm, byte sensor_width, byte sensor_height, byte center_point_offset_x, byte center_point_offset_y)
        {
            int x, y;
            int _width = sensor_width;   // columns
            int _height = sensor_height; // rows
            // With an even width of 8, 8/2 is 4 and the offset is -3, so posX runs from -3 to 4
            // and pixel_x from -3.5 to 3.5, symmetric around the centre. An odd width leaves the
            // range half a pixel off centre, and the offset arguments shift it by whole pixels.
            int _offset_x = (1 - _width / 2) + center_point_offset_x;
            int _offset_y = (1 - _height / 2) + center_point_offset_y;

            for (y = 0; y < _height; y++)
            {
                for (x = 0; x < _width; x++)
                {
                    int posX = x + _offset_x;
                    int posY = y + _offset_y;
                    // Subtracting half a pixel samples the pixel centre and keeps pixel_x from
                    // ever being zero, so the radius used as a divisor below is never zero.
                    double pixel_x = ((double)posX) - 0.5f;
                    double pixel_y = ((double)posY) - 0.5f;

                    // calculate angle in radians
                    double real_angle = (GetAngle(pixel_x, pixel_y, sensor_point_size_mm) * 3.14159265) / 180.0;

                    // calculate sine value 
                    double sine = pixel_x * (Math.Sin(real_angle) / Math.Sqrt((pixel_x * pixel_x) + (pixel_y * pixel_y)));

                    // calculate one by one
                    double sine2 = pixel_y * (Math.Sin(real_angle) / Math.Sqrt((pixel_x * pixel_x) + (pixel_y * pixel_y)));

                    // calculate cosine of real_angle
                    double cosine = Math.Cos(real_angle);


                    // set
                    _table_x[x, y] = sine;
                    // sine and sine2 share sin(angle) out along the pixel's radial direction in
                    // proportion to pixel_x and pixel_y over the radius. cosine is the part along
                    // the axis. Pixels with a radius above about 85.44 (1.7088 / 0.02) get angle 0
                    // and so store (0, 0, 1).
                    _table_y[x, y] = sine2;
                    _table_z[x, y] = cosine;
                }
            }
        }

        /// <summary>
        /// Lens data for one sensor model. PIXEL_REAL_SIZE is the pixel pitch in mm, and the two
        /// arrays pair each image height in mm with an angle in degrees. Both arrays increase
        /// steadily, which GetAngle's segment search relies on.
        /// </summary>
        class JSD9200_810
        {
            public const double PIXEL_REAL_SIZE = 0.02;
            /// <summary>
            /// Must equal the length of both arrays, since GetAngle reads indices up to
            /// DISTORTION_TABLE_SIZE - 1 from each.
            /// </summary>
            public const byte DISTORTION_TABLE_SIZE = 101;

            public static double[] Y_ANGLE = new double[101]
            {
                0.000000f,  0.649278f,  1.298556f,  1.947834f,  2.597113f,  3.246391f,  3.895669f,  4.544947f,  5.194225f,  5.843503f,  6.492782f,  7.142060f,  7.791338f,  8.440616f,  9.089894f,  9.739172f,  10.388451f,  11.037729f,  11.687007f,  12.336285f, 
                12.985563f,  13.634841f,  14.284120f,  14.933398f,  15.582676f,  16.231955f,  16.881231f,  17.530510f,  18.179789f,  18.829067f,  19.478346f,  20.127622f,  20.776901f,  21.426180f,  22.075457f,  22.724735f,  23.374014f,  24.023293f, 
                24.672569f,  25.321848f,  25.971126f,  26.620405f,  27.269684f,  27.918960f,  28.568239f,  29.217518f,  29.866795f,  30.516073f,  31.165351f,  31.814631f,  32.463909f,  33.113186f,  33.762463f,  34.411743f,  35.061020f,  35.710300f, 
                36.359577f,  37.008854f,  37.658134f,  38.307411f,  38.956691f,  39.605968f,  40.255245f,  40.904526f,  41.553802f,  42.203079f,  42.852360f,  43.501637f,  44.150914f,  44.800194f,  45.449470f,  46.098747f,  46.748026f,  47.397305f, 
                48.046585f,  48.695862f,  49.345139f,  49.994419f,  50.643696f,  51.292976f,  51.942253f,  52.591530f,  53.240810f,  53.890087f,  54.539367f,  55.188644f,  55.837921f,  56.487202f,  57.136478f,  57.785755f,  58.435036f,  59.084313f, 
                59.733589f,  60.382870f,  61.032146f,  61.681423f,  62.330704f,  62.979980f,  63.629261f,  64.278542f,  64.927818f
            };

            public static double[] REAL_HEIGHT = new double[101]
            {			
                0.000000f, 0.009109f, 0.018221f, 0.027340f, 0.036469f, 0.045612f, 0.054770f, 0.063949f, 0.073151f, 0.082379f, 0.091637f, 0.100928f, 0.110256f, 0.119622f, 0.129032f, 0.138487f, 0.147992f, 0.157548f, 0.167160f, 0.176831f, 
                0.186563f, 0.196359f, 0.206223f, 0.216158f, 0.226167f, 0.236252f, 0.246417f, 0.256665f, 0.266999f, 0.277421f, 0.287933f, 0.298541f, 0.309246f, 0.320052f, 0.330961f, 0.341977f, 0.353103f, 0.364342f, 0.375698f, 0.387174f, 
                0.398773f, 0.410500f, 0.422359f, 0.434354f, 0.446488f, 0.458768f, 0.471197f, 0.483782f, 0.496527f, 0.509438f, 0.522520f, 0.535785f, 0.549236f, 0.562880f, 0.576726f, 0.590783f, 0.605060f, 0.619565f, 0.634311f, 0.649306f, 
                0.664563f, 0.680093f, 0.695909f, 0.712025f, 0.728453f, 0.745209f, 0.762308f, 0.779765f, 0.797597f, 0.815821f, 0.834455f, 0.853516f, 0.873023f, 0.892996f, 0.913455f, 0.934419f, 0.955910f, 0.977950f, 1.000560f, 1.023764f, 
                1.047585f, 1.072049f, 1.097183f, 1.123014f, 1.149573f, 1.176892f, 1.205008f, 1.233960f, 1.263789f, 1.294543f, 1.326272f, 1.359031f, 1.392875f, 1.427865f, 1.464057f, 1.501507f, 1.540263f, 1.580362f, 1.621823f, 1.664646f, 1.708800f
            };
        }
    }
}
