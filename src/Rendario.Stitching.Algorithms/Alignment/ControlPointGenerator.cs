/*
 * Lays out a row of equal, evenly spaced control-point rectangles along one side of a tile's
 * overlap strip. Generate asks subclasses for the largest patch size, shrinks it by the power-of-2
 * and square switches, and gets the start offset and step for the side. Patches are then placed at
 * the offset plus i times the step.
 */
using System.Collections.Generic;
using System.Drawing;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Alignment
{
    public abstract class ControlPointGenerator
    {
        public Size TileSize { get; set; }
        public double OverlapX { get; set; }
        public double OverlapY { get; set; }
        public bool UseSquareShapedOnly { get; set; }
        public bool UsePowersOf2Only { get; set; }

        // =========================================
        // CTORs
        //
        protected ControlPointGenerator(Size tileSize, double overlapX, double overlapY)
        {
            TileSize = tileSize;
            OverlapX = overlapX;
            OverlapY = overlapY;
        }

        // =========================================
        // ABSTRACT MEMBERS
        //
        protected abstract int GetMaximumPointWidth(int numberOfPoints);
        /// <summary>
        /// Subclasses give the patch limit along the strip, tile length divided by the count, and
        /// across it, the strip thickness.
        /// </summary>
        protected abstract int GetMaximumPointHeight(int numberOfPoints);

        protected abstract Point GetPointOffset(AdjacentPosition stripPosition,
            Size pointSize, int numberOfPoints);

        /// <summary>
        /// One component of the step is zero, so patches move along the strip only.
        /// </summary>
        protected abstract PointF GetPointSpacing(int numberOfPoints, Size pointSize);


        // =========================================
        // PUBLIC METHODS
        //
        public List<ControlPoint> Generate(AdjacentPosition sideToGeneratePointsFor, int numberOfPoints)
        {
            Size pointSize = GetPointSize(numberOfPoints);
            Point pointOffset = GetPointOffset(sideToGeneratePointsFor, pointSize, numberOfPoints);
            PointF pointSpacing = GetPointSpacing(numberOfPoints, pointSize);

            return CreatePoints(numberOfPoints, pointSize, pointSpacing, pointOffset);
        }

        public Size GetPointSize(int numberOfPoints)
        {
            // Example, horizontal strip on a 1024x768 tile, overlap 0.1, 9 points: 1024/9 = 113 by
            // (int)(76.8) = 76, then 64x64 after the power-of-2 floor, and still 64x64 after
            // squaring.
            var result = new Size(GetMaximumPointWidth(numberOfPoints), GetMaximumPointHeight(numberOfPoints));

            // Optimize for FFT, make them powers of 2
            if (UsePowersOf2Only)
            {
                // Applied before squaring, so the square side is the smaller of two powers of 2
                // and stays a power of 2.
                result = ControlPointUtils.FloorToNearestPowerOf2(result);
            }

            // Make it square
            if (UseSquareShapedOnly)
            {
                result = ControlPointUtils.ToSmallestSquareSize(result);
            }

            return result;
        }

        // =========================================
        // PRIVATE METHODS
        //
        private static List<ControlPoint> CreatePoints(int numberOfPoints, Size pointSize, PointF pointSpacing,
            Point offset)
        {
            var result = new List<ControlPoint>();


            for (int pointCounter = 0; pointCounter < numberOfPoints; pointCounter++)
            {
                // Each position is truncated after multiplying, so rounding does not build up;
                // with step 113.78 and offset 24, x goes 24, 137, 251, and so on.
                int posX = (int) (pointCounter*pointSpacing.X);
                int posY = (int) (pointCounter*pointSpacing.Y);
                Point point = new Point(posX + offset.X, posY + offset.Y);

                result.Add(new ControlPoint(point, pointSize));
            }

            return result;
        }
    }
}
