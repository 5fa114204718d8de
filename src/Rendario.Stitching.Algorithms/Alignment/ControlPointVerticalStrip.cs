/*
 * Places control points in the vertical band shared by horizontally adjacent tiles. The band width
 * is OverlapX times the tile width. Patches are centred in that band at the left or right edge and
 * spread evenly down the tile height.
 */
using System;
using System.Drawing;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Alignment
{
    public class ControlPointGeneratorVertical : ControlPointGenerator
    {
        private int OverlappingStripWidth
        {
            // Truncated to whole pixels; 0.1 × 1024 = 102.4 gives 102.
            get { return (int)(OverlapX * TileSize.Width); }
        }
        private int RightStripX
        {
            // Left column of the right band; 1024 − 102 = 922.
            get { return TileSize.Width - OverlappingStripWidth; }
        }

        // =========================================
        // CTORS
        //
        public ControlPointGeneratorVertical(Size tileSize, double overlapX, double overlapY)
            : base(tileSize, overlapX, overlapY)
        {
        }

        protected override int GetMaximumPointWidth(int numberOfPoints)
        {
            return OverlappingStripWidth;
        }

        protected override int GetMaximumPointHeight(int numberOfPoints)
        {
            // Integer division; 768 / 9 = 85, shrunk to 64 by the power-of-2 and square switches.
            return (TileSize.Height / numberOfPoints) ;
        }

        protected override Point GetPointOffset(AdjacentPosition side, Size pointSize, int numberOfPoints)
        {
            if (pointSize.Width > OverlappingStripWidth)
            {
                throw new ArgumentException("Connection point width cannot exceed width of overlapping area");
            }

            // 85.33/2 − 32 = 10.67, truncated to 10, so y runs 10, 95, 180, and so on.
            int startPositionY = (int) ControlPointUtils.GetEquidistantStartPosition(TileSize.Height, pointSize.Height, numberOfPoints);

            switch(side)
            {
                case AdjacentPosition.Left:
                    return new Point(GetXOffsetAtLeftSide(pointSize.Width), startPositionY);
                case AdjacentPosition.Right:
                    return new Point(GetXOffsetAtRightSide(pointSize.Width), startPositionY);
                default:
                    throw new ArgumentException("This method is for left-right only");
            }
        }

        private int GetXOffsetAtLeftSide(int pointWidth)
        {
            // Centres the patch in the left band: 102/2 − 64/2 = 19.
            return (OverlappingStripWidth / 2) - (pointWidth / 2);
        }

        private int GetXOffsetAtRightSide(int pointWidth)
        {
            // Same centring moved into the right band: 922 + 19 = 941.
            return RightStripX + ((OverlappingStripWidth / 2) - (pointWidth / 2));
        }

        protected override PointF GetPointSpacing(int numberOfPoints, Size pointSize)
        {
            double pointSpacingY = ControlPointUtils.GetEquidistantPointSpacing(TileSize.Height, pointSize.Height, numberOfPoints);
            return new PointF(0, (float)pointSpacingY);
        }
    }
}
