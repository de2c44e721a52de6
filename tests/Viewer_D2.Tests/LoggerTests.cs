/*
 * Checks that frame logging appends CSV rows for the 2D, 3D and point-cloud buffers under the
 * user's Desktop. HOME points at a fresh temporary directory for the length of the test and is
 * restored afterwards. The static logger fields and buffer fields are set directly before the
 * write calls. Each row is the timestamp followed by every value, each value ending in a comma.
 */
using System;
using System.IO;
using System.Linq;
using Viewer_D2.Models;
using Xunit;

namespace Viewer_D2.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void FrameLogs_AppendCsvRowsOfTheBuffers()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            string temporary_home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The logger places its LOG_D2 directory under HOME, so redirecting HOME keeps the
            // test's files out of the real Desktop.
            Environment.SetEnvironmentVariable("HOME", temporary_home);
            Directory.CreateDirectory(Path.Combine(temporary_home, "Desktop"));

            try
            {
                // A fixed timestamp fixes both the file names and the first field of each row.
                Logger.CurrentTimeStamp = "20261211_0120";
                Logger.InitLogWrite();
                Logger.allowWriteCurrentTimeLog = true;

                DistanceProcessor.DATA_LENGTH_2D = 161;
                DistanceProcessor.distance_buffer_2d = Enumerable.Range(0, 161).Select(i => (ushort)(200 + i)).ToArray();
                // 3D values wrap at 4096 to stay within 12 bits; the point cloud holds 28800
                // values, three coordinates for each of the 9600 pixels.
                DistanceProcessor.distance_buffer_3d = Enumerable.Range(0, 9600).Select(i => (ushort)(i % 4096)).ToArray();
                DistanceProcessor.distance_buffer_pointcloud3d = Enumerable.Range(0, 28800).Select(i => (double)i).ToArray();

                Logger.WriteLogData2D();
                Logger.WriteLogData2D();
                Logger.WriteLogData3D();
                Logger.WriteLogDataPointCloud3D();

                string log_dir = Path.Combine(temporary_home, "Desktop", "LOG_D2");
                string[] rows_2d = File.ReadAllLines(Path.Combine(log_dir, "2D", "20261211_0120_2D.csv"));
                // Two calls gave two rows, so the logger appends rows to the file rather than
                // rewriting it.
                Assert.Equal(2, rows_2d.Length);
                Assert.Equal("20261211_0120," + string.Join(",", DistanceProcessor.distance_buffer_2d) + ",", rows_2d[1]);

                Assert.Equal("20261211_0120," + string.Join(",", DistanceProcessor.distance_buffer_3d) + ",",
                             File.ReadAllText(Path.Combine(log_dir, "3D", "20261211_0120_3D.csv")).TrimEnd('\n'));
                Assert.Equal("20261211_0120," + string.Join(",", DistanceProcessor.distance_buffer_pointcloud3d) + ",",
                             File.ReadAllText(Path.Combine(log_dir, "PointCloud3D", "20261211_0120_PointCloud3D.csv")).TrimEnd('\n'));
            }
            finally
            {
                // The static flag and HOME are restored even when an assert fails, since other
                // tests share them.
                Logger.allowWriteCurrentTimeLog = false;
                Environment.SetEnvironmentVariable("HOME", home);
                if (Directory.Exists(temporary_home))
                {
                    Directory.Delete(temporary_home, true);
                }
            }
        }
    }
}
