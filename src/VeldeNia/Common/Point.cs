using System;

namespace VeldeNia.Common
{
    /// <summary>
    /// A cell position or size on an integer grid. The public fields and the implicit parameterless
    /// construction let JsonMapper load it; the static members are internal, as JsonMapper would
    /// also write and read public ones.
    /// </summary>
    public struct Point : IEquatable<Point>
    {
        public int x;
        public int y;

        public Point(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        internal static Point zero { get { return new Point(0, 0); } }
        internal static Point one { get { return new Point(1, 1); } }

        /// <summary>
        /// The offsets to the four edge-sharing neighbours: right, up, left, down.
        /// </summary>
        internal static readonly Point[] Neighbors4 = new Point[] { new Point(1, 0), new Point(0, 1), new Point(-1, 0), new Point(0, -1) };

        public static Point operator +(Point a, Point b)
        {
            return new Point(a.x + b.x, a.y + b.y);
        }

        public static Point operator -(Point a, Point b)
        {
            return new Point(a.x - b.x, a.y - b.y);
        }

        public static bool operator ==(Point a, Point b)
        {
            return a.x == b.x && a.y == b.y;
        }

        public static bool operator !=(Point a, Point b)
        {
            return !(a == b);
        }

        public bool Equals(Point other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return obj is Point && this == (Point)obj;
        }

        public override int GetHashCode()
        {
            return (x * 397) ^ y;
        }

        public override string ToString()
        {
            return string.Format("({0}, {1})", x, y);
        }
    }
}
