/*
 * Integer and size helpers that the control-point generators use to shrink patches to powers of 2
 * or squares, and to spread a number of points evenly over a length.
 */
using System;
using System.Drawing;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Alignment
{
    public static class ControlPointUtils
    {
        /// <summary>
        /// Doubles from 1 until it passes the value, then halves: 113 goes to 128 and returns 64,
        /// 64 returns 64, and 0 returns 0. Negative input throws.
        /// </summary>
        public static int FloorToNearestPowerOf2(int valueToFloor)
        {
            if (valueToFloor < 0)
            {
                throw new ArgumentOutOfRangeException("valueToFloor", "Should be equal or greather than 0");
            }

            int result = 1;
            while(result <= valueToFloor)
            {
                result = result*2;
            }
            return result / 2;
        }

        public static Size FloorToNearestPowerOf2(Size sizeToFloor)
        {
            return new Size(FloorToNearestPowerOf2(sizeToFloor.Width), FloorToNearestPowerOf2(sizeToFloor.Height)); 
        }

        /// <summary>
        /// Doubles until it reaches the value: 100 gives 128, 128 stays 128, 1 gives 1, and 0 is
        /// special-cased to return 0.
        /// </summary>
        public static int CeilingToNearestPowerOf2(int valueToCeiling)
        {
            if (valueToCeiling < 0)
            {
                throw new ArgumentOutOfRangeException("valueToCeiling", "Should be equal or greather than 0");
            }

            if (valueToCeiling == 0)
            {
                return 0;
            }

            int result = 1;
            while (result < valueToCeiling)
            {
                result = result * 2;
            }
            return result;
        }

        public static Size ToSmallestSquareSize(Size size)
        {
            // Keeps the smaller side, so (64, 128) becomes (64, 64).
            int newSize = Math.Min(size.Width, size.Height);
            return new Size(newSize, newSize);
        }

        public static double GetEquidistantPointSpacing(int sizeToPopulate, int pointSize, int numPoints)
        {
            if (numPoints < 1)
            {
                throw new ArgumentException("Need at least than 1 point in order to calculate point spacing");
            }

            // The length is split into equal cells without subtracting point size; e.g. 768/9 =
            // 85.33.
            double spacing = (1.0*sizeToPopulate) / numPoints;
            return spacing;
        }

        public static double GetEquidistantStartPosition(int sizeToPopulate, int pointSize, int numPoints)
        {
            double pointspacing = GetEquidistantPointSpacing(sizeToPopulate, pointSize, numPoints);

            // Place point at half the point spacing minus half the point size from start to center it within its spacing
            double spacingX = pointspacing / 2.0;
            double pointSizeX = (1.0 * pointSize) / 2.0;
            // Centres a point in the first cell; it goes negative if the point is wider than a
            // cell, which the generators avoid by capping the point at length divided by count.
            double startPosition = spacingX - pointSizeX;

            return startPosition;
        }
    }
}
