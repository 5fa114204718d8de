namespace Rendario.Stitching.Algorithms.Common
{
    using Rendario.Stitching.Types;
    using System;
    using System.Drawing;

    /// <summary>
    /// Calculates stitching properties of tiles such as positions, sizes, etc.
    /// </summary>
    public static class TileMath
    {
        /// <summary>
        /// Calculates the tile position.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="column">The column.</param>
        /// <param name="tileSize">Size of the tile.</param>
        /// <param name="overlapX">The overlap X.</param>
        /// <param name="overlapY">The overlap Y.</param>
        public static PointF CalcTilePosition(int row, int column, Size tileSize, double overlapX, double overlapY)
        {
            // Tile (0, 0) sits at the origin, and each column steps by the width less its overlap.
            // For example, column 2 at width 100 and overlap 0.1 lands at 180.
            double xPos = column * tileSize.Width * (1.0 - overlapX);
            double yPos = row * tileSize.Height * (1.0 - overlapY);
            return new PointF((float)xPos, (float)yPos);
        }

        /// <summary>
        /// Calcs the overlapped size.
        /// </summary>
        /// <param name="overlap">The overlap.</param>
        /// <param name="totalSize">Total size of the.</param>
        /// <returns></returns>
        public static double CalcOverlappedSize(double overlap, double totalSize)
        {
            // The overlap is a fraction of the size. For example, 0.1 of 512 gives 51.2.
            return overlap * totalSize;
        }

        /// <summary>
        /// Calcs the overlapped size.
        /// </summary>
        /// <param name="imageSize">The tile size.</param>
        /// <param name="overlapX">The overlap X.</param>
        /// <param name="overlapY">The overlap Y.</param>
        /// <returns></returns>
        public static SizeF CalcOverlappedSize(Size imageSize, double overlapX, double overlapY)
        {
            return new SizeF((float)(imageSize.Width * overlapX), (float)(imageSize.Height * overlapY));
        }

        /// <summary>
        /// Calculates the size of the tile without overlap.
        /// </summary>
        /// <param name="imageSize">The tile size with overlap.</param>
        /// <param name="overlapX">The overlap in X.</param>
        /// <param name="overlapY">The overlap in Y.</param>
        /// <returns></returns>
        public static RectangleF CalcUnoverlappedTileSize(Size imageSize, double overlapX, double overlapY)
        {
            // Above 0.5, the overlap from both borders exceeds the image and the inner size would
            // go negative. At exactly 0.5, the result is a zero-sized rectangle at the centre.
            if (overlapX > 0.5 || overlapY > 0.5)
            {
                return RectangleF.Empty;
            }

            // The full overlap is removed on each side. For example, width 100 at overlap 0.2
            // gives width 60 with the offset 20.
            SizeF sizeWithoutOverlap = new SizeF((float)(imageSize.Width * (1.0 - (2.0 * overlapX))), (float)(imageSize.Height * (1.0 - (2.0 * overlapY))));
            return new RectangleF(new PointF((imageSize.Width - sizeWithoutOverlap.Width) / 2.0f, (imageSize.Height - sizeWithoutOverlap.Height) / 2.0f), sizeWithoutOverlap);
        }

        /// <summary>
        /// Calculates the effective area of the tile, which is the image minus half of the overlap at each border.
        /// </summary>
        /// <param name="imageSize">The image size.</param>
        /// <param name="overlapX">The overlap in X.</param>
        /// <param name="overlapY">The overlap in Y.</param>
        public static RectangleF CalcEffectiveTileSize(Size imageSize, double overlapX, double overlapY)
        {
            float borderWidth = (float)(imageSize.Width * overlapX);
            float borderHeight = (float)(imageSize.Height * overlapY);

            // Only half the overlap is removed at each border. For example, width 100 at overlap
            // 0.2 gives x = 10 and width 80, wider than the unoverlapped area.
            return new RectangleF(borderWidth / 2.0f, borderHeight / 2.0f, imageSize.Width - borderWidth, imageSize.Height - borderHeight);
        }

        /// <summary>
        /// Calculates the unoverlapped montage size.
        /// </summary>
        /// <param name="rows">The rows.</param>
        /// <param name="columns">The columns.</param>
        /// <param name="tileSize">Size of sub-image.</param>
        /// <returns></returns>
        public static Size CalcUnoverlappedMontageSize(int rows, int columns, Size tileSize)
        {
            // Ignores overlap, so the result is the plain sum of tile sizes.
            return new Size(columns * tileSize.Width, rows * tileSize.Height);
        }

        /// <summary>
        /// Calculates the perfect, overlapped montage size.
        /// </summary>
        /// <param name="rows">The rows.</param>
        /// <param name="columns">The columns.</param>
        /// <param name="tileSize">Size of the tile.</param>
        /// <param name="overlapX">The overlap X.</param>
        /// <param name="overlapY">The overlap Y.</param>
        /// <returns></returns>
        public static Size CalcPerfectMontageSize(int rows, int columns, Size tileSize, double overlapX, double overlapY)
        {
            // The (int) cast truncates the overlap removed between tiles, so a fractional overlap
            // never shrinks the montage below full pixels. For example, 3 columns of width 101 at
            // overlap 0.1 give 303 - (int)20.2 = 283. A single row or column removes no overlap.
            return new Size(
                (tileSize.Width * columns) - (int)((columns - 1) * tileSize.Width * overlapX),
                (tileSize.Height * rows) - (int)((rows - 1) * tileSize.Height * overlapY));
        }

        /// <summary>
        /// Calculates the perfect, overlapped montage size.
        /// </summary>
        /// <param name="tileSet">The tile set.</param>
        /// <returns>The montage size.</returns>
        public static Size CalcPerfectMontageSize(TileSet tileSet)
        {
            return CalcPerfectMontageSize(tileSet.Rows, tileSet.Columns, tileSet.TileSize, tileSet.OverlapX, tileSet.OverlapY);
        }

        /// <summary>
        /// Calculates the relative position of a tile compared to its neighbor using the given overlap.
        /// </summary>
        /// <param name="tileSize">Size of the image of the tile.</param>
        /// <param name="neighbor">The neighbor.</param>
        /// <param name="overlapX">The overlap X.</param>
        /// <param name="overlapY">The overlap Y.</param>
        /// <returns></returns>
        public static PointF CalcRelativePosition(this Size tileSize, AdjacentPosition neighbor, double overlapX, double overlapY)
        {
            SizeF overlap = CalcOverlappedSize(tileSize, overlapX, overlapY);
            double x = 0.0;
            double y = 0.0;

            // The axis checks are independent ifs, so a diagonal neighbour sets both x and y. If
            // both a leftward and a rightward test hold, the later assignment wins.
            if (neighbor.IsLeftwards())
            {
                // A neighbour on the left puts this tile at positive x, one tile width less the
                // overlap. For example, width 100 at overlap 0.1 gives x = 90.
                x = tileSize.Width - overlap.Width;
            }

            if (neighbor.IsRightwards())
            {
                x = -tileSize.Width + overlap.Width;
            }

            if (neighbor.IsUpwards())
            {
                y = tileSize.Height - overlap.Height;
            }

            if (neighbor.IsDownwards())
            {
                y = -tileSize.Height + overlap.Height;
            }

            return new PointF((float)x, (float)y);
        }

        /// <summary>
        /// Calculates the relative position of a tile compared to its neighbor using the given values.
        /// </summary>
        /// <param name="tileSize">Size of the image of the tile.</param>
        /// <param name="neighbor">The neighbor.</param>
        /// <param name="overlapX">The overlap X.</param>
        /// <param name="overlapY">The overlap Y.</param>
        /// <param name="shift">The shift in the direction of <paramref name="neighbor"/></param>
        /// <returns></returns>
        public static PointF CalcRelativePosition(Size tileSize, AdjacentPosition neighbor, double overlapX, double overlapY, PointF shift)
        {
            // Adds the shift to the theoretical relative position, the inverse of CalcShift.
            return CalcRelativePosition(tileSize, neighbor, overlapX, overlapY) + new SizeF(shift);
        }

        /// <summary>
        /// Calculates the shift of a tile in relation to its neighbor from a given relative position.
        /// </summary>
        /// <param name="tileSize">Size of the image of the tile.</param>
        /// <param name="neighbor">The neighbor.</param>
        /// <param name="overlapX">The overlap X.</param>
        /// <param name="overlapY">The overlap Y.</param>
        /// <param name="actualRelativePosition">The actual relative position.</param>
        /// <returns></returns>
        public static PointF CalcShift(Size tileSize, AdjacentPosition neighbor, double overlapX, double overlapY, PointF actualRelativePosition)
        {
            // The expected position for a perfectly placed neighbour, so a tile at exactly that
            // spot yields a shift of (0, 0).
            PointF theoreticalRelativePosition = CalcRelativePosition(tileSize, neighbor, overlapX, overlapY);

            return PointMath.Subtract(actualRelativePosition, theoreticalRelativePosition);
        }

        /// <summary>
        /// Determines whether the position information is within the overlap limits.
        /// </summary>
        /// <param name="relativePosition">The relative position.</param>
        /// <param name="relativeToNeighbor">The direction of the neighbor relatively to which the position is specified.</param>
        /// <param name="tileSize">Size of the tile.</param>
        /// <param name="overlapX">The overlap X.</param>
        /// <param name="overlapY">The overlap Y.</param>
        /// <returns></returns>
        public static bool IsRelativePositionWithinOverlapLimits(PointF relativePosition, AdjacentPosition relativeToNeighbor, Size tileSize, double overlapX, double overlapY)
        {
            // Given the boundaries that constraint the other tile to be in the range of the overlap, and the
            // relative position of the other tile,
            // check if that position is valid, which is expected if other tiles are aligned according to our alignment constraints.

            double upperOverlapBoundX = TileMath.CalcOverlappedSize(overlapX, tileSize.Width);
            double upperOverlapBoundY = TileMath.CalcOverlappedSize(overlapY, tileSize.Height);
            PointF shift = TileMath.CalcShift(tileSize, relativeToNeighbor, overlapX, overlapY, relativePosition);

            // The test is strict and checks each axis on its absolute value, so a shift of exactly
            // one full overlap in either direction still counts as within limits.
            if (Math.Abs(shift.X) > upperOverlapBoundX || Math.Abs(shift.Y) > upperOverlapBoundY)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts the image's shift of a tile to a tile's shift.
        /// </summary>
        /// <param name="imageShift">The image shift.</param>
        /// <returns></returns>
        public static PointF ToTileShift(this PointF imageShift)
        {
            // Image and tile shifts have opposite signs, so ToImageShift undoes this conversion.
            return PointMath.Negate(imageShift);
        }

        /// <summary>
        /// Converts the tile's shift of a tile to an image's shift.
        /// </summary>
        /// <param name="tileShift">The tile shift.</param>
        /// <returns></returns>
        public static PointF ToImageShift(PointF tileShift)
        {
            return PointMath.Negate(tileShift);
        }
    }
}
