/*
 * Keeps one static list of Pcdprocessor entries, shared across the program, that callers empty and
 * refill.
 */
using System.Collections.Generic;

namespace Viewer_D2.Models
{
    public class ManagePcdprocessor
    {
        /// <summary>
        /// Public and mutable, so code outside these two methods can also read or change it.
        /// </summary>
        public static List<Pcdprocessor> points = new List<Pcdprocessor>();

        public static void ResetPcdList()
        {
            points.Clear();
        }

        public static void AddPointcloud(Pcdprocessor pcd)
        {
            points.Add(pcd);
        }
    }
}
