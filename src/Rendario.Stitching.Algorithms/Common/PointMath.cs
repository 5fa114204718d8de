/*
 * Small arithmetic helpers for System.Drawing points: negation, addition, subtraction, Euclidean
 * distance and length, and a per-axis tolerance comparison. Add and Subtract on PointF, and
 * Subtract on Point, are extension methods and can be called on a point directly.
 */
using System;
using System.Drawing;

namespace Rendario.Stitching.Algorithms.Common
{
    public static class PointMath
    {
        public static PointF Negate(PointF point)
        {
            return new PointF(-point.X, -point.Y);
        }

        public static Point Negate(Point point)
        {
            return new Point(-point.X, -point.Y);
        }

        public static PointF Add(this PointF point, PointF pointToAdd)
        {
            return new PointF(point.X + pointToAdd.X, point.Y + pointToAdd.Y);
        }

        public static Point Add(Point point, Point pointToAdd)
        {
            return new Point(point.X + pointToAdd.X, point.Y + pointToAdd.Y);
        }

        public static PointF Subtract(this PointF point, PointF pointToSubtract)
        {
            return new PointF(point.X - pointToSubtract.X, point.Y - pointToSubtract.Y);
        }

        public static Point Subtract(this Point point, Point pointToSubtract)
        {
            return new Point(point.X - pointToSubtract.X, point.Y - pointToSubtract.Y);
        }

        /// <summary>
        /// Subtracts the points and takes the square root of the summed squared differences; (0, 0)
        /// and (3, 4) are 5 apart.
        /// </summary>
        public static double Distance(Point point1, Point point2)
        {
            Point diff = PointMath.Subtract(point1, point2);
            return Math.Sqrt(diff.X * diff.X + diff.Y * diff.Y);
        }

        public static double Distance(PointF point1, PointF point2)
        {
            PointF diff = PointMath.Subtract(point1, point2);
            return Math.Sqrt(diff.X * diff.X + diff.Y * diff.Y);
        }

        public static double VectorLength(PointF point)
        {
            return Math.Sqrt(point.X * point.X + point.Y * point.Y);
        }

        /// <summary>
        /// Each axis must differ by strictly less than the tolerance, so the test covers a square
        /// rather than a circle. With tolerance 0.5, a difference of exactly 0.5 fails.
        /// </summary>
        public static bool AreEqual(PointF point1, PointF point2, float tollerance)
        {
            return Math.Abs(point1.X - point2.X) < tollerance && Math.Abs(point1.Y - point2.Y) < tollerance;
        }
    }
}
