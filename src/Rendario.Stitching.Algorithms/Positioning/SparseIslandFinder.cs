/*
 * Splits the tiles of a sparse tile set into islands, which are groups of tiles connected through
 * shared edges. FindIslands rebuilds the list on every call, and Islands throws until it has run
 * once. Sets that are treated as one group at once become a single island. Otherwise one
 * row-by-row pass looks at each tile's top and left neighbours: it starts an island when there are
 * none, extends a neighbour's island when there are, and merges two islands when a tile touches
 * both.
 */
using System;
using System.Collections.Generic;
using Rendario.Stitching.Types;

using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Positioning
{
    public class SparseIslandFinder
    {
        public TileSet TileSet { get; set; } = null;

        private List<SparseIsland> islands = null;
        public List<SparseIsland> Islands
        {
            get
            {
                if (islands == null) throw new InvalidOperationException("Run FindIslands first");
                return islands;
            }
        }

        public SparseIslandFinder(TileSet tileSet)
        {
            TileSet = tileSet;
        }

        public void FindIslands()
        {
            islands = new List<SparseIsland>();

            if (TileSet.Count == 0) return;

            if (IsTrivialIslandOfEntireSet())
            {
                islands.Add(CreateIslandOfEntireTileSet());
                return;
            }

            SearchForIsland();
        }

        /// <summary>
        /// A dense set, a single tile, or a set of at least two rows and two columns holding
        /// exactly one tile fewer than MaximumCount becomes one island without a search.
        /// </summary>
        protected virtual bool IsTrivialIslandOfEntireSet()
        {
            if (TileSet.IsSparse == false) return true;
            if (TileSet.Count == 1) return true;
            if (TileSet.Count == TileSet.MaximumCount - 1 && TileSet.Rows > 1 && TileSet.Columns > 1) return true;
            return false;
        }

        private SparseIsland CreateIslandOfEntireTileSet()
        {
            return new SparseIsland(TileSet, TileSet.Tiles, TileSet.Tiles.MinimumRowIndex, TileSet.Tiles.MinimumColumnIndex);
        }

        private void SearchForIsland()
        {
            SparseIsland currentIsland = null;

            // In row-by-row order a tile's top and left neighbours, when present, have been
            // handled before the tile itself.
            foreach (Tile tile in TileSet.Tiles.GetRowByRowIterator())
            {
                NeighborTileCollection relevantNeighbors = TileSet.GetNeighbors(tile, AdjacentPosition.Top, AdjacentPosition.Left);

                if (ShouldStartNewIsland(relevantNeighbors))
                {
                    currentIsland = StartNewIsland(tile);
                }
                else
                {
                    currentIsland = GetNeighborIslandAndSolveConnections(currentIsland, relevantNeighbors);
                    currentIsland.Tiles.Add(tile);
                }
            }
        }

        private bool ShouldStartNewIsland(NeighborTileCollection relevantNeighbors)
        {
            return HasTopOrLeftNeighbor(relevantNeighbors) == false;
        }

        private SparseIsland StartNewIsland(Tile firstTileOfIsland)
        {
            SparseIsland island = new SparseIsland(TileSet, firstTileOfIsland);
            Islands.Add(island);
            return island;
        }

        private SparseIsland GetNeighborIslandAndSolveConnections(SparseIsland currentIsland,
                                                                  NeighborTileCollection relevantNeighbors)
        {
            // currentIsland is the island of the tile visited just before, which is taken as the
            // left neighbour's island. A tile with only a top neighbour joins that neighbour's
            // island instead.
            if (HasOnlyLeftNeighbor(relevantNeighbors)) return currentIsland;
            if (HasOnlyTopNeighbor(relevantNeighbors)) return GetTopIsland(relevantNeighbors);

            SparseIsland islandOfCurrentTile = currentIsland;
            // A tile touching two different islands joins them: the left island is folded into the
            // top one and removed from the list. Example: in a U shape, the two arms stay separate
            // islands until the bottom row. There, the last tile has a left neighbour from one
            // arm's island and a top neighbour in the other arm, and it merges them.
            if (HasTopAndLeftNeighbor(relevantNeighbors))
            {
                SparseIsland currentTileIsland = currentIsland;
                SparseIsland topTileIsland     = GetTopIsland(relevantNeighbors);

                if (currentTileIsland != topTileIsland)
                    islandOfCurrentTile = MergeIslands(topTileIsland, currentTileIsland);
            }

            return islandOfCurrentTile;
        }

        /// <summary>
        /// Returns null without a top neighbour; otherwise it searches the islands for the one
        /// holding that tile.
        /// </summary>
        private SparseIsland GetTopIsland(NeighborTileCollection neighborTiles)
        {
            if (neighborTiles.ContainsKey(AdjacentPosition.Top) == false) return null;
            return GetIslandOf(neighborTiles[AdjacentPosition.Top]);
        }

        private SparseIsland MergeIslands(SparseIsland mergeInto, SparseIsland mergeFrom)
        {
            Islands.Remove(mergeFrom);
            mergeInto.Tiles.AddRange(mergeFrom.Tiles);
            return mergeInto;
        }

        /// <summary>
        /// Linear search through all islands by tile key; returns null when no island holds the
        /// tile.
        /// </summary>
        private SparseIsland GetIslandOf(Tile tile)
        {
            foreach (SparseIsland island in Islands)
                if (island.Tiles.HasTileAt(tile.TileKey))
                    return island;

            return null;
        }

        /// <summary>
        /// The Count check matters because the collection can hold both the Top and Left keys at
        /// once.
        /// </summary>
        protected virtual bool HasOnlyLeftNeighbor(NeighborTileCollection neighbors)
        {
            return neighbors.Count == 1 && neighbors.ContainsKey(AdjacentPosition.Left);
        }

        protected virtual bool HasOnlyTopNeighbor(NeighborTileCollection neighbors)
        {
            return neighbors.Count == 1 && neighbors.ContainsKey(AdjacentPosition.Top);
        }

        protected virtual bool HasTopAndLeftNeighbor(NeighborTileCollection neighbors)
        {
            return neighbors.ContainsKey(AdjacentPosition.Top) && neighbors.ContainsKey(AdjacentPosition.Left);
        }

        protected virtual bool HasTopOrLeftNeighbor(NeighborTileCollection neighbors)
        {
            bool hasTop  = neighbors.ContainsKey(AdjacentPosition.Top);
            bool hasLeft = neighbors.ContainsKey(AdjacentPosition.Left);

            return hasTop || hasLeft;
        }
    }
}
