/*
 * Holds the X, Y and Z coordinates of one point, which are set once in the constructor and
 * read-only afterwards.
 */
namespace Viewer_D2.Models
{
    // One point of a point cloud
    public class Pcdprocessor
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Pcdprocessor(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
