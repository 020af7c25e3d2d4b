using System.Collections.Generic;

namespace VeldeNia.Common
{
    public static class PointListExtensions
    {
        /// <summary>
        /// Whether the list holds a point equal to p.
        /// </summary>
        public static bool IsContains(this List<Point> points, Point p)
        {
            for (int i = 0; i < points.Count; ++i)
            {
                if (points[i] == p)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
