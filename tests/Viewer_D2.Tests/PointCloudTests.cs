/*
 * Checks writing points to an ASCII PCD file and mapping a sensor pixel with a range to x, y and z
 * through the lens distortion table. Points are gathered in ManagePcdprocessor's static list,
 * which is reset first, and the saver writes that list.
 */
using System;
using System.IO;
using Viewer_D2.Models;
using Xunit;

namespace Viewer_D2.Tests
{
    public class PointCloudTests
    {
        [Fact]
        public void SaveToPcd_WritesHeaderAndOneLineAPoint()
        {
            ManagePcdprocessor.ResetPcdList();
            ManagePcdprocessor.AddPointcloud(new Pcdprocessor(1.5, -2, 300.25));
            ManagePcdprocessor.AddPointcloud(new Pcdprocessor(0, 0.125, 1000));
            string file_path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pcd");

            new PointCloudSaver(ManagePcdprocessor.points).SaveToPcd(file_path);

            string[] lines = File.ReadAllLines(file_path);
            File.Delete(file_path);
            // The file has 11 header lines, the last being DATA ascii, then one line per point in
            // shortest number form, such as 0 and 1000.
            Assert.Equal(13, lines.Length);
            Assert.Contains("WIDTH 2", lines);
            Assert.Contains("POINTS 2", lines);
            Assert.Equal("DATA ascii", lines[10]);
            Assert.Equal("1.5 -2 300.25", lines[11]);
            Assert.Equal("0 0.125 1000", lines[12]);
        }

        [Fact]
        public void DistortionTable_KeepsCentreOnZ_TurnsCornerByTheLensAngle()
        {
            double x = 0, y = 0, z = 0;

            DistortionTable.Instance.TransformPixel(80, 30, 1000, ref x, ref y, ref z);
            // Pixel (80, 30) is half a pixel off the optical centre (79.5, 29.5), so its ray lies
            // nearly, but not exactly, along z.
            Assert.InRange(z, 999.5, 1000);

            DistortionTable.Instance.TransformPixel(0, 0, 1000, ref x, ref y, ref z);
            double angle = Math.Atan2(Math.Sqrt(x * x + y * y), z) * 180 / Math.PI;

            // the corner's image height, 0.02 mm x |(-79.5, -29.5)|, lies between the table's last two rows
            double height = 0.02 * Math.Sqrt(79.5 * 79.5 + 29.5 * 29.5);
            // This is linear interpolation between the table rows: the height, about 1.696 mm,
            // lies about 71% of the way from 1.664646 to 1.708800, which gives about 64.74
            // degrees.
            double expected_angle = 64.278542 + (height - 1.664646) / (1.708800 - 1.664646) * (64.927818 - 64.278542);
            Assert.Equal(expected_angle, angle, 2);
            // The 1000 passed in is the length along the ray, not z.
            Assert.Equal(1000, Math.Sqrt(x * x + y * y + z * z), 3);
            // The ray keeps the pixel's direction around the axis, so x to y stays 79.5 to 29.5.
            Assert.Equal(79.5 / 29.5, x / y, 6);
            Assert.True(x < 0 && y < 0);
        }
    }
}
