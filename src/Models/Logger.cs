/*
 * Appends sensor distance buffers to per-session CSV files under a desktop folder, and appends
 * exception details to a fixed text file. InitLogWrite must run after CurrentTimeStamp is set and
 * before any WriteLogData call, because it fixes the log folder and the three file paths once.
 * After that, each write method creates its subfolder if needed and appends one row per call,
 * built from static buffers on DistanceProcessor. The two public flags gate all writing, and both
 * start off.
 */
using System;
using System.IO;

namespace Viewer_D2.Models
{
    class Logger
    {
        /// <summary>
        /// Gates the three WriteLogData methods; while false they return without touching the disk.
        /// </summary>
        public static bool allowWriteCurrentTimeLog = false;
        public static bool allowSaveErrorLog = false;

        public static string CurrentTimeStamp;
        public static string Log_Dir;

        /// <summary>
        /// Fixed by InitLogWrite from CurrentTimeStamp; changing the timestamp later does not
        /// change these paths, though each new row still begins with the current timestamp.
        /// </summary>
        private static string TimeStamp2D_LogFile;
        private static string TimeStamp3D_LogFile;
        private static string TimeStampPointCloud3D_LogFile;

        /// <summary>
        /// Set to 1 while a point-cloud row is being built; a call that sees it nonzero prints a
        /// message and skips its row.
        /// </summary>
        private static int writeSts;


        public static void InitLogWrite()
        {
            // Only the root folder is made here; the 2D, 3D and PointCloud3D subfolders are
            // created by the write methods on first use.
            Log_Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "LOG_D2");

            if (!Directory.Exists(Log_Dir))
            {
                Directory.CreateDirectory(Log_Dir);
            }

            TimeStamp2D_LogFile = Path.Combine(Path.Combine(Log_Dir, "2D"), String.Format("{0}_2D.csv", CurrentTimeStamp));
            TimeStamp3D_LogFile = Path.Combine(Path.Combine(Log_Dir, "3D"), String.Format("{0}_3D.csv", CurrentTimeStamp));
            TimeStampPointCloud3D_LogFile = Path.Combine(Path.Combine(Log_Dir, "PointCloud3D"), String.Format("{0}_PointCloud3D.csv", CurrentTimeStamp));
        }

        public static void SaveErrorLog(Exception error_log)
        {
            if (allowSaveErrorLog)
            {
                string errPath = @"D:\TorleRexErrorLog.txt";
                if (!File.Exists(errPath))
                {
                    // File.Create returns an open stream, so it is disposed at once to release the
                    // file before AppendText opens it.
                    File.Create(errPath).Dispose();
                }

                using (StreamWriter sw = File.AppendText(errPath))
                {
                    sw.WriteLine("=============Error Logging ===========");
                    sw.WriteLine("===========Start============= " + DateTime.Now);
                    sw.WriteLine("Error Message: " + error_log.Message);
                    sw.WriteLine("Stack Debug: " + error_log.StackTrace);
                    sw.WriteLine("===========End============= " + DateTime.Now);
                }

                // After each append, the whole file, earlier entries included, is echoed to the
                // console.
                ReadErrorLog();
            }  
        }

        private static void ReadErrorLog()
        {
            using (StreamReader reader = new StreamReader(@"D:\TorleRexErrorLog.txt"))
            {
                String line;

                // Read and display lines from the file until the end of
                // the file is reached.
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine(line);
                }
            }
        }

        public static void WriteLogData2D()
        {
            if (allowWriteCurrentTimeLog)
            {
                String TotalLogTxt = CurrentTimeStamp + ",";

                if (!Directory.Exists(Path.Combine(Log_Dir, "2D")))
                {
                    Directory.CreateDirectory(Path.Combine(Log_Dir, "2D"));
                }

                for (byte i = 0; i < DistanceProcessor.DATA_LENGTH_2D; ++i)
                {
                    // Every value, the last included, is followed by a comma, so each row ends
                    // with a comma before its newline.
                    TotalLogTxt += String.Format("{0},", DistanceProcessor.distance_buffer_2d[i]);
                }

                TotalLogTxt += "\n";
                File.AppendAllText(TimeStamp2D_LogFile, TotalLogTxt);
            }
        }
        public static void WriteLogData3D()
        {
            if (allowWriteCurrentTimeLog)
            {
                String TotalLogTxt = CurrentTimeStamp + ",";

                if (!Directory.Exists(Path.Combine(Log_Dir, "3D")))
                {
                    Directory.CreateDirectory(Path.Combine(Log_Dir, "3D"));
                }

                // Values are written with x varying fastest; for example, with
                // MAX_X_ANGLE_DIRECTION of 4, the cell at x 1, y 2 reads index 1 + 2*4 = 9.
                for (byte y = 0; y < D2_Const.MAX_Y_ANGLE_DIRECTION; ++y)
                {
                    for (byte x = 0; x < D2_Const.MAX_X_ANGLE_DIRECTION; ++x)
                    {
                        TotalLogTxt += String.Format("{0},", DistanceProcessor.distance_buffer_3d[x + y * D2_Const.MAX_X_ANGLE_DIRECTION]);
                    }
                }

                TotalLogTxt += "\n";
                File.AppendAllText(TimeStamp3D_LogFile, TotalLogTxt);
            }
        }
        public static void WriteLogDataPointCloud3D()
        {
            if (allowWriteCurrentTimeLog)
            {
                String TotalLogTxt = CurrentTimeStamp + ",";

                if (!Directory.Exists(Path.Combine(Log_Dir, "PointCloud3D")))
                {
                    Directory.CreateDirectory(Path.Combine(Log_Dir, "PointCloud3D"));
                }

                if (writeSts == 0)
                {
                    writeSts = 1;
                    // Each of the 9600 points takes three consecutive buffer entries, so one row
                    // holds the timestamp and then indices 0 through 28799.
                    for (int i = 0; i < 9600; ++i)
                    {
                        
                        TotalLogTxt += String.Format("{0},", DistanceProcessor.distance_buffer_pointcloud3d[i * 3]);
                        TotalLogTxt += String.Format("{0},", DistanceProcessor.distance_buffer_pointcloud3d[i * 3 + 1]);
                        TotalLogTxt += String.Format("{0},", DistanceProcessor.distance_buffer_pointcloud3d[i * 3 + 2]);
                    }

                    TotalLogTxt += "\n";
                    File.AppendAllText(TimeStampPointCloud3D_LogFile, TotalLogTxt);
                    // Cleared before returning so the next call can write its row.
                    writeSts = 0;
                    return;
                }
                Console.WriteLine("Writing\n");
            }
        }
    }
}
