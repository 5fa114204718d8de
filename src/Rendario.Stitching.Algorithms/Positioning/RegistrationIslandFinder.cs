/*
 * Groups tiles into islands connected through valid registrations. It does this by answering the
 * neighbor-connectivity hooks of SparseIslandFinder, which does the grouping. Each hook walks the
 * tile's neighbors and reverses each side. It then asks the registration collection for a
 * registration from that neighbor back toward the tile, and only registrations with IsValid set
 * count. GetIslandForTile can only find tiles that are already in the islands the base class has
 * built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Positioning
{
    public class RegistrationIslandFinder : SparseIslandFinder
    {
        /// <summary>
        /// The registration set that all the connectivity hooks query. It is fixed at construction.
        /// </summary>
        private TileRegistrationCollection registrations;

        public RegistrationIslandFinder(TileSet tileset, TileRegistrationCollection registrations) : base(tileset)
        {
            this.registrations = registrations;
        }

        /// <summary>
        /// Returns the first island whose tiles include the given tile. It throws
        /// KeyNotFoundException when no island holds it.
        /// </summary>
        public SparseIsland GetIslandForTile(Tile tile)
        {
            foreach (var island in Islands)
            {
                if (island.Tiles.Contains(tile))
                {
                    return island;
                }
            }
            throw new KeyNotFoundException(string.Format("Tile {0} not found in any island.", tile));
        }

        /// <summary>
        /// With no registrations, or with a single tile, there is nothing to link, so the whole set
        /// counts as one trivial island.
        /// </summary>
        protected override bool IsTrivialIslandOfEntireSet()
        {
            if (registrations.Count == 0)
            {
                return true;
            }
            if (TileSet.Count == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the left side is the sole source of valid registrations.
        /// </summary>
        protected override bool HasOnlyLeftNeighbor(NeighborTileCollection neighbors)
        {
            const AdjacentPosition leftNeighbor = AdjacentPosition.Left;
            return SingleRegistrationIsGood(neighbors, leftNeighbor);
        }

        /// <summary>
        /// Returns true only if at least one valid registration exists and every valid one comes
        /// from the required side. Example: with required = Left, valid registrations from both Top
        /// and Left return false as soon as Top is seen. A valid registration from Left alone
        /// returns true. No valid registrations returns false.
        /// </summary>
        private bool SingleRegistrationIsGood(NeighborTileCollection neighbors, AdjacentPosition position)
        {
            bool foundValidRegistration = false;
            TileRegistration reg;
            foreach (var kvp in neighbors)
            {
                // Neighbors are keyed by their side as seen from this tile. The registration
                // lookup needs the opposite side, as seen from the neighbor.
                var neighborPos = ReverseAdjacent(kvp.Key);
                var neighbor = kvp.Value;
                if (registrations.TryGetRegistration(neighborPos, neighbor, out reg))
                {
                    if (reg.IsValid)
                    {
                        if (kvp.Key != position)
                        {
                            // This neighbor doesn't match the requirement, so return bad
                            return false;
                        }
                        foundValidRegistration = true;
                    }
                }
            }
            return foundValidRegistration;
        }

        /// <summary>
        /// Maps each of the four sides to its opposite. Any other value throws ArgumentException.
        /// </summary>
        private AdjacentPosition ReverseAdjacent(AdjacentPosition key)
        {
            switch (key)
            {
                case AdjacentPosition.Top:
                    return AdjacentPosition.Bottom;
                case AdjacentPosition.Bottom:
                    return AdjacentPosition.Top;
                case AdjacentPosition.Left:
                    return AdjacentPosition.Right;
                case AdjacentPosition.Right:
                    return AdjacentPosition.Left;
                default:
                    throw new ArgumentException(string.Format("AdjacentPosition not recognized: {0}", key));
            }
        }

        protected override bool HasOnlyTopNeighbor(NeighborTileCollection neighbors)
        {
            const AdjacentPosition topNeighbor = AdjacentPosition.Top;
            return SingleRegistrationIsGood(neighbors, topNeighbor);
        }

        /// <summary>
        /// Both hooks share one scan. Top and left are judged independently, and sides other than
        /// Top or Left never affect the result.
        /// </summary>
        protected override bool HasTopAndLeftNeighbor(NeighborTileCollection neighbors)
        {
            bool top;
            bool left;
            GetTopAndLeftIsGood(neighbors, out top, out left);
            return (top && left);
        }

        protected override bool HasTopOrLeftNeighbor(NeighborTileCollection neighbors)
        {
            bool top;
            bool left;
            GetTopAndLeftIsGood(neighbors, out top, out left);
            return (top || left);
        }

        /// <summary>
        /// Each flag is true when the neighbor on that side has a valid registration back toward
        /// this tile. Both flags start false, so a tile with no such neighbors reports neither.
        /// </summary>
        private void GetTopAndLeftIsGood(NeighborTileCollection neighbors, out bool topIsGood, out bool leftIsGood)
        {
            topIsGood = false;
            leftIsGood = false;
            TileRegistration reg;
            foreach (var kvp in neighbors)
            {
                var neighborPos = ReverseAdjacent(kvp.Key);
                var neighbor = kvp.Value;
                if (registrations.TryGetRegistration(neighborPos, neighbor, out reg))
                {
                    if (reg.IsValid)
                    {
                        if (kvp.Key == AdjacentPosition.Top)
                        {
                            topIsGood = true;
                        }
                        else if (kvp.Key == AdjacentPosition.Left)
                        {
                            leftIsGood = true;
                        }
                    }
                }
            }
        }
    }
}
