namespace Rendario.Stitching.Algorithms.Common
{
    using Rendario.Imaging;
    using Rendario.Stitching.Types;
    using System;
    using System.Drawing;

    /// <summary>
    /// Used to determine the area of the image that is overlapped by the given overlap.
    /// This class is stateful depending on the chosen methods.
    /// 
    /// You can determine :
    /// - The part of the image that is overlapped using <see cref="GetIntersection(Rectangle)"/>.
    /// - The part of the image that is overlapped
    /// - The area of an image that is left without being overlapped using <see cref="GetNonOverlappedArea"/>.
    /// - The tile effective area (the tile area minus 50% of the overlap).
    /// - The effective non overlapped area using the tiles offset
    /// </summary>
    public class TileImageOverlapHelper
    {
        /// <summary>
        /// {0} is filled with the rejected AdjacentPosition.
        /// </summary>
        private const string ExceptionMessagePositionNotSupported = "The adjacent position '{0}' is not supported";
        private const string ExceptionMessageOverlapOutOfRange = "The overlap must be a value between 0 and 1";
        private const string ExceptionMessageNoNonOverlappedRegion = "No non-overlapped region exists if overlap is more than 50%";

        private Size tileSize;
        /// <summary>
        /// Overlaps are fractions of the tile size, kept in [0,1] by the property setters. For
        /// example, 0.2 on a 1000-pixel width means 200 pixels.
        /// </summary>
        private double overlapX;
        private double overlapY;
        private Point tileOffset;

        /// <summary>
        /// Initializes the helper with the <see cref="TileSize"/>, the <see cref="OverlapX"/> and the <see cref="OverlapY"/> set to the given values.
        /// </summary>
        /// <param name="tileSize">The tile size.</param>
        /// <param name="overlap">The overlap.</param>
        public TileImageOverlapHelper(Size tileSize, double overlap)
            : this(tileSize, overlap, overlap)
        {
        }

        /// <summary>
        /// Initializes the helper with the <see cref="TileSize"/> and the <see cref="OverlapY"/> set to the given values.
        /// </summary>
        /// <param name="tileSize">The tile size.</param>
        /// <param name="overlapX">The overlap X.</param>
        /// <param name="overlapY">The overlap Y.</param>
        public TileImageOverlapHelper(Size tileSize, double overlapX, double overlapY)
            : this(tileSize, overlapX, overlapY, Point.Empty)
        {
        }

        /// <summary>
        /// Initializes the helper with the <see cref="TileSize"/>, the <see cref="OverlapY"/>, and the <see cref="TileOffset"/> set to the given values.
        /// </summary>
        /// <param name="tileSize">The tile size.</param>
        /// <param name="overlapX">The overlap X.</param>
        /// <param name="overlapY">The overlap Y.</param>
        /// <param name="tileOffset">The tile offset</param>
        public TileImageOverlapHelper(Size tileSize, double overlapX, double overlapY, Point tileOffset)
        {
            // The assignments go through the properties so the constructor applies the same
            // validation as later sets. The offset has no validation and is stored directly.
            this.TileSize = tileSize;
            this.OverlapX = overlapX;
            this.OverlapY = overlapY;
            this.tileOffset = tileOffset;
        }

        /// <summary>
        /// Gets or sets the tile size.
        /// </summary>
        public Size TileSize
        {
            get
            {
                return this.tileSize;
            }

            set
            {
                // Only (0,0) is rejected. A size with one zero or negative dimension is accepted.
                if (value == Size.Empty)
                {
                    throw new ArgumentException("Tile size cannot be empty");
                }

                this.tileSize = value;
            }
        }

        /// <summary>
        /// Gets or sets the overlap.
        /// </summary>
        public double OverlapX
        {
            get
            {
                return this.overlapX;
            }

            set
            {
                this.ThrowIfOverlapOutOfRange(value, "OverlapX");
                this.overlapX = value;
            }
        }

        /// <summary>
        /// Gets or sets the overlap.
        /// </summary>
        public double OverlapY
        {
            get
            {
                return this.overlapY;
            }

            set
            {
                this.ThrowIfOverlapOutOfRange(value, "OverlapY");
                this.overlapY = value;
            }
        }

        /// <summary>
        /// Gets or sets the tile offset.
        /// </summary>
        public Point TileOffset
        {
            get
            {
                return this.tileOffset;
            }

            set
            {
                this.tileOffset = value;
            }
        }

        /// <summary>
        /// Sets the new overlap value to be used with calculations.
        /// </summary>
        /// <param name="overlap">The new overlap value.</param>
        public void SetOverlap(double overlap)
        {
            // X is set first. An out-of-range value throws there, before either overlap changes.
            this.OverlapX = overlap;
            this.OverlapY = overlap;
        }

        /// <summary>
        /// Gets the rectangle that is the overlap between the <see cref="TileSize"/> and the given rectangle.
        /// </summary>
        /// <param name="area">The area.</param>
        /// <returns></returns>
        public Rectangle GetIntersection(Rectangle area)
        {
            // The tile always sits at (0,0) in its own frame. Callers express offsets by moving
            // the area they pass in.
            Rectangle thisSize = new Rectangle(0, 0, this.TileSize.Width, this.TileSize.Height);

            // Rectangles that only share an edge fail IntersectsWith. For them this returns
            // Rectangle.Empty, not a zero-width rectangle located on the shared edge.
            if (!thisSize.IntersectsWith(area))
            {
                return Rectangle.Empty;
            }

            return Rectangle.Intersect(thisSize, area);
        }

        /// <summary>
        /// Gets the area of the tile that is not overlapped by any other neighbor.
        /// </summary>
        /// <returns>The area of the image not leveraging the overlap.</returns>
        public Rectangle GetNonOverlappedArea()
        {
            // The full overlap is trimmed from every edge. Example: width 1000 and OverlapX 0.2
            // leave x 200..800, width 600.
            return this.GetNonOverlappedCenterPartRectangle(this.overlapX, this.overlapY, this.TileOffset);
        }

        /// <summary>
        /// Gets the effective tile area, given hte maximum overlap region and then normalize from the offset,
        /// that allows minimal overlap error.
        /// </summary>
        /// <returns>The area of the image that is free of overlap, normalized from the offset.</returns>
        public Rectangle GetEffectiveTileArea()
        {
            // Only half the overlap is trimmed from each edge. Example: width 1000 and OverlapX
            // 0.2 leave x 100..900, width 800. An offset shifts this window, and clipping to the
            // tile can narrow it.
            double overlapX = this.OverlapX / 2.0;
            double overlapY = this.OverlapY / 2.0;

            return this.GetNonOverlappedCenterPartRectangle(overlapX, overlapY, this.TileOffset);
        }


        /// <summary>
        /// Gets part of the tile that is overlapped by the neighbor in the given direction of
        /// <paramref name="overlappingNeighbor"/>.
        /// </summary>
        /// <param name="overlappingNeighbor">The overlapping neighbor.</param>
        /// <returns>The area that is overlapped to adjoin with the <paramref name="overlappingNeighbor"/>.</returns>
        public Rectangle GetOverlap(AdjacentPosition overlappingNeighbor)
        {
            // Positions other than the eight listed in IsPositionSupported throw
            // NotSupportedException.
            return this.GetOverlappedArea(overlappingNeighbor, this.OverlapX, this.OverlapY, this.TileOffset);
        }

        /// <summary>
        /// Gets the tile's overlap.
        /// </summary>
        /// <param name="overlappingImagePosition">The overlapping image position.</param>
        /// <param name="overlappingImageSize">Size of the overlapping image.</param>
        /// <returns>The overlapped area.</returns>
        public Rectangle GetOverlap(Point overlappingImagePosition, Size overlappingImageSize)
        {
            // The position is taken in this tile's frame, with the tile's top-left at (0,0).
            Rectangle overlappingImageRectangle = new Rectangle(overlappingImagePosition, overlappingImageSize);
            return this.GetIntersection(overlappingImageRectangle);
        }


        /// <summary>
        /// Gets the actual overlap of the specified tiles.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <param name="otherTile">The other tile.</param>
        /// <returns></returns>
        public static Rectangle GetActualOverlap(Tile tile, Tile otherTile)
        {
            return GetActualOverlap(tile, otherTile, TilePositioningMethod.Aligned);
        }

        /// <summary>
        /// Gets the actual overlap of the specified tiles.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <param name="otherTile">The other tile.</param>
        /// <param name="positionInfoToUse">The position info to use.</param>
        /// <returns></returns>
        public static Rectangle GetActualOverlap(Tile tile, Tile otherTile, TilePositioningMethod positionInfoToUse)
        {
            PointF tilePosition;
            PointF otherTilePosition;
            switch (positionInfoToUse)
            {
                case TilePositioningMethod.Unaligned:
                    tilePosition = tile.PositioningDetails.UnalignedPosition;
                    otherTilePosition = otherTile.PositioningDetails.UnalignedPosition;
                    break;

                case TilePositioningMethod.Manual:
                    tilePosition = tile.PositioningDetails.ManualPosition;
                    otherTilePosition = otherTile.PositioningDetails.ManualPosition;
                    break;

                case TilePositioningMethod.Calculated:
                    tilePosition = tile.PositioningDetails.CalculatedPosition;
                    otherTilePosition = otherTile.PositioningDetails.CalculatedPosition;
                    break;

                // Aligned and any unlisted enum value both use the aligned positions.
                default:
                    tilePosition = tile.PositioningDetails.AlignedPosition;
                    otherTilePosition = otherTile.PositioningDetails.AlignedPosition;
                    break;
            }

            // Puts the other tile into this tile's frame. Example: tile at (100,50) and other at
            // (900,60) give a shift of (800,10).
            PointF actualShift = otherTilePosition - new SizeF(tilePosition);
            // Point.Truncate rounds toward zero. A shift of (−0.7, 3.9) becomes (0, 3).
            Rectangle actualOverlapFromImagePosition = new Rectangle(Point.Truncate(actualShift), otherTile.ImageSize);

            // Only this tile's ImageSize bounds the result. The other tile contributes its
            // ImageSize at the shifted location.
            return Rectangle.Intersect(new Rectangle(new Point(0, 0), tile.ImageSize), actualOverlapFromImagePosition);
        }

        /// <summary>
        /// Determines whether the actual overlap of the specified tiles is within the specified limits.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <param name="otherTile">The other tile.</param>
        /// <param name="overlapX">The overlap X.</param>
        /// <param name="overlapY">The overlap Y.</param>
        /// <returns></returns>
        public static bool IsActualOverlapWithinLimits(Tile tile, Tile otherTile, double overlapX, double overlapY)
        {
            // Get the overlap area according to the image positions.
            Rectangle actualImageOverlap = GetActualOverlap(tile, otherTile);
            // The intersection is Empty only when the tiles do not overlap at all.
            if (actualImageOverlap == Rectangle.Empty)
            {
                return false;
            }

            // The neighbor's direction decides which axis is checked for depth and which for
            // alignment.
            AdjacentPosition neighborsFromPerspectiveOfTile = tile.GetPositioningOfNeighbor(otherTile);
            // Both bounds are derived from this tile's own image size, never the other tile's.
            double upperOverlapBoundY = 2 * TileMath.CalcOverlappedSize(overlapY, tile.ImageSize.Height);
            double upperOverlapBoundX = 2 * TileMath.CalcOverlappedSize(overlapX, tile.ImageSize.Width);

            if (neighborsFromPerspectiveOfTile.IsHorizontalDirection())
            {
                // Tiles that only touch along an edge can yield a zero-width intersection that is
                // not Empty.
                if (actualImageOverlap.Width == 0)
                {
                    return false;
                }

                // Rejects an overlap that reaches too deep in the stitching direction.
                if (actualImageOverlap.Width > 2 * upperOverlapBoundX)
                {
                    return false;
                }

                // Rejects neighbors shifted so far sideways that their shared height drops below
                // the tile height minus the bound.
                if (actualImageOverlap.Height < tile.ImageSize.Height - upperOverlapBoundY)
                {
                    return false;
                }
            }
            else if (neighborsFromPerspectiveOfTile.IsVerticalDirection())
            {
                if (actualImageOverlap.Height == 0)
                {
                    return false;
                }

                if (actualImageOverlap.Height > 2 * upperOverlapBoundY)
                {
                    return false;
                }

                if (actualImageOverlap.Width < tile.ImageSize.Width - upperOverlapBoundX)
                {
                    return false;
                }
            }
            else
            {
                // Neighbors that are neither horizontal nor vertical throw instead of returning
                // false.
                throw new NotSupportedException("Only horizontally or vertically oriented tiles are supported");
            }

            return true;
        }

        /// <summary>
        /// Gets the non overlapped center part rectangle.
        /// </summary>
        /// <param name="overlapX">The overlap X.</param>
        /// <param name="overlapY">The overlap Y.</param>
        /// <param name="offset">The offset.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">No non-overlapped region exists if overlap is more than 50%</exception>
        private Rectangle GetNonOverlappedCenterPartRectangle(double overlapX, double overlapY, Point offset)
        {
            // Above 0.5, the trims from opposite edges would cross and give a negative size. At
            // exactly 0.5 the size is zero, and the intersection comes back Empty.
            if (overlapX > 0.5 || overlapY > 0.5)
            {
                throw new ArgumentException(ExceptionMessageNoNonOverlappedRegion);
            }

            // The casts truncate. For example, 1001 × 0.15 = 150.15 becomes 150.
            int widthToSubtract = (int)this.GetWidthByOverlap(overlapX);
            int heightToSubtract = (int)this.GetHeightByOverlap(overlapY);

            int remainingWidth = this.TileSize.Width - (2 * widthToSubtract);
            int remainingHeight = this.TileSize.Height - (2 * heightToSubtract);

            // The offset shifts the window, and the intersection below clips whatever leaves the
            // tile.
            Rectangle nonOverlappedArea = new Rectangle(widthToSubtract + offset.X, heightToSubtract + offset.Y, remainingWidth, remainingHeight);

            return this.GetIntersection(nonOverlappedArea);
        }

        /// <summary>
        /// Gets the overlapped area.
        /// </summary>
        /// <param name="overlappingNeighbor">The overlapping neighbor.</param>
        /// <param name="overlapX">The overlap X.</param>
        /// <param name="overlapY">The overlap Y.</param>
        /// <param name="tileOffset">The current offset.</param>
        /// <returns></returns>
        /// <exception cref="System.NotSupportedException"></exception>
        private Rectangle GetOverlappedArea(AdjacentPosition overlappingNeighbor, double overlapX, double overlapY, Point tileOffset)
        {
            this.ThrowIfUnsupportedPosition(overlappingNeighbor);

            // The rectangle starts as large as the tile. It is then moved so that only a strip as
            // deep as the overlap remains inside after clipping.
            Rectangle overlappedArea = new Rectangle(0, 0, this.TileSize.Width, this.TileSize.Height);
            int top = (int)this.GetHeightByOverlap(overlapY);
            int left = (int)this.GetWidthByOverlap(overlapX);

            int tileTop = 0;
            int tileLeft = 0;

            // Determine the vertical position of the tile portion according to the overlapping neighbor's position
            if (overlappingNeighbor.IsUpwards())
            {
                // Example: height 1000 and OverlapY 0.1 give top 100. The rectangle starts at y
                // −900, so rows 0..100 survive clipping.
                tileTop = -this.TileSize.Height + top;
            }

            if (overlappingNeighbor.IsDownwards())
            {
                // Example: height 1000 and top 100 place the rectangle at y 900, so rows 900..1000
                // survive.
                tileTop = this.TileSize.Height - top;
            }

            // Determine the horizontal position of the tile portion according to the overlapping neighbor's position
            if (overlappingNeighbor.IsLeftwards())
            {
                tileLeft = -this.TileSize.Width + left;
            }

            // If a position counts as both vertical and horizontal, both shifts apply and only a
            // corner of the tile remains.
            if (overlappingNeighbor.IsRightwards())
            {
                tileLeft = this.TileSize.Width - left;
            }

            overlappedArea.Location = new Point(tileLeft + tileOffset.X, tileTop + tileOffset.Y);

            return this.GetIntersection(overlappedArea);
        }


        /// <summary>
        /// Gets the width by the overlap percentage.
        /// </summary>
        /// <param name="relativeWidth">Width of the relative.</param>
        /// <returns></returns>
        private float GetWidthByOverlap(double relativeWidth)
        {
            // The result is not rounded. Callers cast it to int, which truncates.
            return (float)(this.TileSize.Width * relativeWidth);
        }

        private float GetHeightByOverlap(double relativeHeight)
        {
            return (float)(this.TileSize.Height * relativeHeight);
        }

        /// <summary>
        /// Throws the exception if the overlap is out of range of [0,1] inclusive.
        /// </summary>
        /// <param name="overlap">The overlap.</param>
        /// <param name="paramName">The parameter name.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        private void ThrowIfOverlapOutOfRange(double overlap, string paramName)
        {
            // Both bounds are inclusive, so 0 and 1 are accepted.
            if (overlap < 0 || overlap > 1)
            {
                throw new ArgumentOutOfRangeException(paramName, ExceptionMessageOverlapOutOfRange);
            }
        }

        /// <summary>
        /// Throws the exception if the specified <paramref name="relativePosition"/> is not supported.
        /// </summary>
        /// <param name="relativePosition">The relative position.</param>
        /// <exception cref="System.NotSupportedException">The relative position '{relativePosition}' is not supported.</exception>
        private void ThrowIfUnsupportedPosition(AdjacentPosition relativePosition)
        {
            if (!this.IsPositionSupported(relativePosition))
            {
                throw new NotSupportedException(string.Format(ExceptionMessagePositionNotSupported, relativePosition));
            }
        }

        /// <summary>
        /// Determines whether the specified relative position is supported.
        /// </summary>
        /// <param name="relativePosition">The relative position.</param>
        /// <returns></returns>
        private bool IsPositionSupported(AdjacentPosition relativePosition)
        {
            // Positions not listed here are reported unsupported and make GetOverlap throw.
            switch (relativePosition)
            {
                case AdjacentPosition.Right:
                case AdjacentPosition.Left:
                case AdjacentPosition.Bottom:
                case AdjacentPosition.Top:
                case AdjacentPosition.BottomLeftCenter:
                case AdjacentPosition.BottomRightCenter:
                case AdjacentPosition.TopLeftCenter:
                case AdjacentPosition.TopRightCenter:
                    return true;

                default:
                    return false;
            }
        }
    }
}
