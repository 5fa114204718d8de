/*
 * Decides, for one tile, whether its position is or can be anchored through neighbors. Both
 * queries use only the sides that appear in both the neighbor tile collection and the registration
 * collection. On those sides they combine each registration's IsValid flag with the neighbor's
 * HasPosition and IsValidPosition flags. The analyzer keeps the three inputs it was built with and
 * never changes them, so its queries can run in any order and any number of times.
 */
using System;
using System.Linq;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Positioning
{
    public class PositionAnalyzer
    {
        public Tile TileToAnalyze { get; private set; }
        public NeighborTileCollection NeighborTiles { get; private set; }
        public NeighborRegistrationCollection NeighborRegistrations { get; private set; }

        public PositionAnalyzer(Tile tileToAnalyze,
                                NeighborTileCollection neighborTiles,
                                NeighborRegistrationCollection neighborRegistrations)
        {
            // All three inputs must be non-null; the check runs before any property is assigned.
            ThrowIfAnyNullArgument(tileToAnalyze, neighborTiles, neighborRegistrations);

            TileToAnalyze = tileToAnalyze;
            NeighborTiles = neighborTiles;
            NeighborRegistrations = neighborRegistrations;
        }

        private static void ThrowIfAnyNullArgument(Tile tileToAnalyze,
                                                   NeighborTileCollection neighborTiles,
                                                   NeighborRegistrationCollection neighborRegistrations)
        {
            if (tileToAnalyze == null) { throw new ArgumentNullException("tileToAnalyze"); }
            if (neighborTiles == null) { throw new ArgumentNullException("neighborTiles"); }
            if (neighborRegistrations == null) { throw new ArgumentNullException("neighborRegistrations"); }
        }

        /// <summary>
        /// True when at least one shared side pairs a valid registration with a neighbor that has a
        /// valid position. Having no shared sides gives false.
        /// </summary>
        public bool CanBeValidPositioned()
        {
            return NeighborRegistrations.MatchingNeighbors(NeighborTiles.NeighborLocations).Any(neighbor =>
                        NeighborRegistrations[neighbor].IsValid
                        && NeighborTiles[neighbor].HasPosition
                        && NeighborTiles[neighbor].PositioningDetails.IsValidPosition);
        }

        /// <summary>
        /// Returns true in only one case. The tile has no valid position, at least one shared-side
        /// neighbor has a valid position, and no validly positioned neighbor is linked by a valid
        /// registration. Example: the left neighbor is valid but its registration is invalid, and
        /// the top neighbor is invalid with a valid registration; the tile breaks the chain.
        /// </summary>
        public bool IsBreakingValidityChain()
        {
            // A tile that is already validly placed can never break the chain.
            if (TileToAnalyze.HasPosition && TileToAnalyze.PositioningDetails.IsValidPosition)
            {
                return false;
            }

            var matchingSides = NeighborRegistrations.MatchingNeighbors(NeighborTiles.NeighborLocations);
            var matchingNeighbors = NeighborTiles.Filter(matchingSides.ToArray());
            if (matchingNeighbors.Tiles.Count(tile => tile.HasPosition && tile.PositioningDetails.IsValidPosition) == 0)
            {
                // Need to recalc valid positions for this tile's valid neighbors
                return false;
            }

            // These are only the shared-side neighbors whose positions are valid.
            var validPositionedNeighbors = matchingNeighbors.WithValidPositions.NeighborLocations;
            var countValidMatchingRegistrations = validPositionedNeighbors.Count(neighborPosition =>
                                                        NeighborRegistrations[neighborPosition].IsValid);
            if (countValidMatchingRegistrations == 0)
            {
                // Only valid registrations are with neighbors who are invalidly positioned.
                // Hence, this tile should be recalc'ed
                return true;
            }

            return false;
        }
    }
}
