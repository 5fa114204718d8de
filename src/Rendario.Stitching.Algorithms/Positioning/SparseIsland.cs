/*
 * Represents one island: a non-empty group of tiles from a parent tile set. Its tiles are held in
 * a TileCollection whose row and column bounds cover the parent's full grid size from the given
 * minimum indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Positioning
{
    public class SparseIsland
    {
        public TileCollection Tiles { get; private set; }
        public TileSet ParentTileSet { get; private set; }

        public int CountTiles
        {
            get
            {
                return Tiles.Count;
            }
        }

        /// <summary>
        /// A single-tile island takes its index bounds from the parent's minimum row and column
        /// indices. The other constructor defaults to 0.
        /// </summary>
        public SparseIsland(TileSet parentTileSet, Tile initialTile)
            : this(parentTileSet, new[] { initialTile }, parentTileSet.Tiles.MinimumRowIndex, parentTileSet.Tiles.MinimumColumnIndex)
        { }

        public SparseIsland(TileSet parentTileSet, IEnumerable<Tile> tiles, int minRowIndex = 0, int minColIndex = 0)
        {
            if (parentTileSet == null) { throw new ArgumentNullException("parentTileSet"); }
            if (tiles == null) { throw new ArgumentNullException("tiles"); }
            // An empty sequence is rejected. The sequence is enumerated once here and again by
            // AddRange.
            if (tiles.Count() == 0) { throw new ArgumentException("Need at least one tile; empty islands are not allowed."); }

            ParentTileSet = parentTileSet;
            // Maximum index = minimum + count - 1. Example: minRowIndex 2 and 5 parent rows give
            // row bounds 2 to 6.
            Tiles = new TileCollection(minRowIndex, minColIndex, (minRowIndex + parentTileSet.Rows - 1), (minColIndex + parentTileSet.Columns - 1));
            Tiles.AddRange(tiles);
        }
    }
}
