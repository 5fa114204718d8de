/*
 * Places control points in the horizontal band shared by vertically adjacent tiles. The band
 * height is OverlapY times the tile height. Patches are centred in that band at the top or bottom
 * edge and spread evenly across the tile width.
 */
using System;
using System.Drawing;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Alignment
{
    public class ControlPointGeneratorHorizontal : ControlPointGenerator
    {
        private int OverlappingStripHeight
        {
            // Truncated to whole pixels; e.g. 0.1 × 768 = 76.8 gives 76.
            get { return (int)(OverlapY * TileSize.Height); }
        }
        private int BottomStripY
        {
            // Top row of the bottom band; 768 − 76 = 692 in the running example.
            get { return TileSize.Height - OverlappingStripHeight; }
        }

        public ControlPointGeneratorHorizontal(Size tileSize, double overlapX, double overlapY)
            : base(tileSize, overlapX, overlapY)
        {
        }

        protected override int GetMaximumPointWidth(int numberOfPoints)
        {
            return (TileSize.Width / numberOfPoints);
        }

        protected override int GetMaximumPointHeight(int numberOfPoints)
        {
            return OverlappingStripHeight;
        }

        protected override Point GetPointOffset(AdjacentPosition side, Size pointSize, int numberOfPoints)
        {
            // The base class never makes a patch taller than the band, since its limit is the band
            // height and the shrinking steps only lower it.
            if (pointSize.Height > OverlappingStripHeight)
            {
                throw new ArgumentException("Connection point height cannot exceed height of overlapping area");
            }

            // With width 1024, patch 64 and 9 points: 113.78/2 − 32 = 24.89, truncated to 24.
            int startPositionX = (int)ControlPointUtils.GetEquidistantStartPosition(TileSize.Width, pointSize.Width, numberOfPoints);
            switch (side)
            {
                case AdjacentPosition.Top:
                    return new Point(startPositionX, GetYOffsetAtTop(pointSize.Height));
                case AdjacentPosition.Bottom:
                    return new Point(startPositionX, GetYOffsetAtBottom(pointSize.Height));
                default:
                    throw new ArgumentException("This method is for top-bottom only");
            }
        }

        private int GetYOffsetAtTop(int pointHeight)
        {
            // Centres the patch in the top band: 76/2 − 64/2 = 6.
            return (OverlappingStripHeight / 2) - (pointHeight / 2);
        }

        private int GetYOffsetAtBottom(int pointHeight)
        {
            // Same centring shifted to the bottom band: 692 + 38 − 32 = 698.
            return BottomStripY + (OverlappingStripHeight / 2) - (pointHeight / 2);
        }

        protected override PointF GetPointSpacing(int numberOfPoints, Size pointSize)
        {
            return new PointF((float)ControlPointUtils.GetEquidistantPointSpacing(TileSize.Width, pointSize.Width, numberOfPoints), 0);
        }
    }
}
