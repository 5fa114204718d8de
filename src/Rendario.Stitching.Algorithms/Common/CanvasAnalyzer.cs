/*
 * Computes rectangles on the stitching canvas from a tile set's positioned tiles.
 * GetFullStitchingArea bounds every tile, so it includes any ragged margins.
 * GetCroppedStitchingArea shrinks to the region that the outermost tiles all cover: it finds the
 * first and last occupied row and column, then picks in each the tile lying furthest inward.
 * FindTile makes that pick by folding a row or column through one of four comparison methods
 * passed as a TileComparison delegate. The analyzer only reads the tile set given at construction.
 */
using Rendario.Stitching.Types;

using System.Drawing;

using System.Collections.Generic;
using System.Linq;

namespace Rendario.Stitching.Algorithms.Common
{
    public class CanvasAnalyzer
    {
        public TileSet TileSet { get; private set; } = null;

        /// <summary>
        /// Returns whichever of the two tiles wins the comparison; FindTile passes each tile
        /// together with the best one found so far.
        /// </summary>
        private delegate Tile TileComparison(Tile tile, Tile bestTileUpToNow);

        public CanvasAnalyzer(TileSet tileSet)
        {
            TileSet = tileSet;
        }

        /// <summary>
        /// Returns null when no tile has a valid position, as FirstOrDefault does on no match.
        /// </summary>
        public Tile GetFirstValidTile()
        {
            Tile firstTile = TileSet.Tiles.FirstOrDefault(tile => tile.PositioningDetails.IsValidPosition);
            return firstTile;
        }

        /// <summary>
        /// Seeds the bounds from the first tile's aligned position, truncated to whole pixels, then
        /// widens them with each tile's Position and image size. Minimums are truncated and
        /// maximums rounded, so a tile ending at x = 511.6 gives a right edge of 512.
        /// </summary>
        public Rectangle GetFullStitchingArea()
        {
            Tile  firstTile  = TileSet.Tiles.FirstTile;

            float minX = (int) firstTile.PositioningDetails.AlignedPosition.X;
            float minY = (int) firstTile.PositioningDetails.AlignedPosition.Y;
            float maxX = minX + firstTile.ImageSize.Width;
            float maxY = minY + firstTile.ImageSize.Height;

            foreach (Tile tile in TileSet.Tiles)
            {
                PointF topLeft      = tile.Position;
                PointF bottomRight  = new PointF(topLeft.X + tile.ImageSize.Width,
                                                 topLeft.Y + tile.ImageSize.Height);

                if (topLeft.X < minX) minX = topLeft.X;
                if (topLeft.Y < minY) minY = topLeft.Y;

                if (bottomRight.X > maxX) maxX = bottomRight.X;
                if (bottomRight.Y > maxY) maxY = bottomRight.Y;
            }

            return Rectangle.FromLTRB((int) minX, (int) minY, (int) System.Math.Round(maxX),
                                            (int) System.Math.Round(maxY));
        }

        public Rectangle GetCroppedStitchingArea()
        {
            // An empty set has no rows to search, so it yields Rectangle.Empty instead of reaching
            // the First calls below.
            if (TileSet.Count == 0) return Rectangle.Empty;

            // Top and left take the biggest coordinate in the first row or column, and bottom and
            // right the smallest in the last, so the crop lies inside every edge tile. Example:
            // first-row tiles at Y = 0, 3 and 5 give top = 5.
            Tile firstVisibleRow = FindTile(GetFirstRowWithActualTiles(), TileWithBiggestY);
            Tile lastVisibleRow  = FindTile(GetLastRowWithActualTiles(), TileWithSmallestY);

            Tile firstVisibleColumn = FindTile(GetFirstColumnWithActualTiles(), TileWithBiggestX);
            Tile lastVisibleColumn  = FindTile(GetLastColumnWithActualTiles(), TileWithSmallestX);

            int left   = (int) firstVisibleColumn.PositioningDetails.AlignedPosition.X;
            // Right and bottom add the set's common TileSize, not each tile's own image size.
            int right  = (int) lastVisibleColumn.PositioningDetails.AlignedPosition.X + TileSet.TileSize.Width;
            int top    = (int) firstVisibleRow.PositioningDetails.AlignedPosition.Y;
            int bottom = (int) lastVisibleRow.PositioningDetails.AlignedPosition.Y + TileSet.TileSize.Height;

            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        private IEnumerable<Tile> GetFirstRowWithActualTiles()
        {
            int rowIndex = TileSet.Tiles.GetRowByRowIterator().First().Row;
            return TileSet.GetRow(rowIndex);
        }

        private IEnumerable<Tile> GetLastRowWithActualTiles()
        {
            int rowIndex = TileSet.Tiles.GetRowByRowIteratorReversed().First().Row;
            return TileSet.GetRow(rowIndex);
        }

        private IEnumerable<Tile> GetFirstColumnWithActualTiles()
        {
            int columnIndex = TileSet.Tiles.GetColumnByColumnIterator().First().Column;
            return TileSet.GetColumn(columnIndex);
        }

        private IEnumerable<Tile> GetLastColumnWithActualTiles()
        {
            int columnIndex = TileSet.Tiles.GetColumnByColumnIteratorReversed().First().Column;
            return TileSet.GetColumn(columnIndex);
        }

        /// <summary>
        /// Seeds with the first tile, which is then compared with itself without effect. The
        /// comparers use strict inequality, so on a tie the earlier tile is kept; an empty sequence
        /// makes First throw.
        /// </summary>
        private Tile FindTile(IEnumerable<Tile> tiles, TileComparison tileComparison)
        {
            Tile tile = tiles.First();

            foreach (Tile currentTile in tiles)
            {
                tile = tileComparison(currentTile, tile);
            }

            return tile;
        }

        private Tile TileWithSmallestY(Tile tileA, Tile tileB)
        {
            if (tileA.PositioningDetails.AlignedPosition.Y < tileB.PositioningDetails.AlignedPosition.Y) return tileA;
            return tileB;
        }

        private Tile TileWithBiggestY(Tile tileA, Tile tileB)
        {
            if (tileA.PositioningDetails.AlignedPosition.Y > tileB.PositioningDetails.AlignedPosition.Y) return tileA;
            return tileB;
        }

        private Tile TileWithSmallestX(Tile tileA, Tile tileB)
        {
            if (tileA.PositioningDetails.AlignedPosition.X < tileB.PositioningDetails.AlignedPosition.X) return tileA;
            return tileB;
        }

        private Tile TileWithBiggestX(Tile tileA, Tile tileB)
        {
            if (tileA.PositioningDetails.AlignedPosition.X > tileB.PositioningDetails.AlignedPosition.X) return tileA;
            return tileB;
        }
    }
}
