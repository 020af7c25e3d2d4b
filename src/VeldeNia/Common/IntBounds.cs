using System;

namespace VeldeNia.Common
{
    /// <summary>
    /// An inclusive rectangle of grid cells from Min to Max. The public fields and the implicit
    /// parameterless construction let JsonMapper load it.
    /// </summary>
    public struct IntBounds : IEquatable<IntBounds>
    {
        public Point Min;
        public Point Max;

        public IntBounds(Point min, Point max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Max - Min: one less than the cell count along each axis.
        /// </summary>
        public Point Size
        {
            get { return Max - Min; }
        }

        /// <summary>
        /// Max - Min + 1: the cell count along each axis, e.g. -3..3 gives 7.
        /// </summary>
        public Point IncSize
        {
            get { return Max - Min + Point.one; }
        }

        public bool Contains(Point cell)
        {
            return cell.x >= Min.x && cell.x <= Max.x
                && cell.y >= Min.y && cell.y <= Max.y;
        }

        public bool Equals(IntBounds other)
        {
            return Min == other.Min && Max == other.Max;
        }

        public override bool Equals(object obj)
        {
            return obj is IntBounds && Equals((IntBounds)obj);
        }

        public override int GetHashCode()
        {
            return (Min.GetHashCode() * 397) ^ Max.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("[{0} .. {1}]", Min, Max);
        }
    }
}
