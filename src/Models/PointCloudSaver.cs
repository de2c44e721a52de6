/*
 * Writes a list of points to an ASCII PCD file with x, y and z fields, replacing any existing file
 * at the path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Viewer_D2.Models
{
    public class PointCloudSaver
    {
        public List<Pcdprocessor> _points;

        public PointCloudSaver(List<Pcdprocessor> points)
        {
            _points = points ?? throw new ArgumentNullException(nameof(points));
        }

        public void SaveToPcd(string filePath)
        {
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                writer.WriteLine("# .PCD v0.7 - Point Cloud Data file format");
                writer.WriteLine("VERSION 0.7");
                writer.WriteLine("FIELDS x y z");
                writer.WriteLine("SIZE 4 4 4");
                writer.WriteLine("TYPE F F F");
                writer.WriteLine("COUNT 1 1 1");
                // WIDTH and POINTS both equal the list count and HEIGHT is 1, so the cloud is
                // written as one row. An empty list still writes the header with counts of 0.
                writer.WriteLine($"WIDTH {_points.Count}"); // WIDTH: Point Cloud Count.
                writer.WriteLine("HEIGHT 1");
                writer.WriteLine($"VIEWPOINT 0 0 0 1 0 0 0");
                writer.WriteLine($"POINTS {_points.Count}"); // POINTS: Point Cloud Count.
                writer.WriteLine("DATA ascii");

                foreach (var point in _points)
                {
                    // Invariant culture keeps the decimal separator a dot whatever the system
                    // locale, which the space-separated ascii body needs.
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", point.X, point.Y, point.Z));
                }
            }
        }
    }
}
