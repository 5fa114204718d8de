/*
 * Estimates a tile's position from neighbors that already have positions. Each Try method builds a
 * set of estimates with its own filter. The filter decides which registrations count, whether the
 * neighbor must be validly placed, and whether to use measured registration offsets or the
 * theoretical overlap offset. TryCalculateWeightedPosition then reduces the set to one point. The
 * Try methods are independent and can be called in any order, so a caller can chain them from
 * strict to loose. OverlapX and OverlapY feed only the overlap-based estimates and the
 * overlap-range filter.
 */
using System;
using System.Drawing;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Positioning
{
    public class PositionEstimator
    {
        public NeighborTileCollection NeighborTiles { get; private set; }
        public Tile TileToEstimate { get; private set; }
        public NeighborRegistrationCollection NeighborRegistrations { get; private set; }
        /// <summary>
        /// Overlap settings read only by the theoretical-overlap estimates and by
        /// TryAllRegistrationsWithinOverlapRange. With the three-argument constructor they stay at
        /// 0 unless set later.
        /// </summary>
        public double OverlapX { get; set; }
        public double OverlapY { get; set; }

        /// <summary>
        /// Chains to the full constructor with both overlaps at 0.
        /// </summary>
        public PositionEstimator(Tile tileToEstimate,
                                 NeighborTileCollection neighborTiles,
                                 NeighborRegistrationCollection neighborRegistrations) 
            : this(tileToEstimate, neighborTiles, neighborRegistrations, 0, 0)
        { }

        public PositionEstimator(Tile tileToEstimate, 
                                 NeighborTileCollection neighborTiles, 
                                 NeighborRegistrationCollection neighborRegistrations,
                                 double overlapX,
                                 double overlapY)
        {
            ThrowIfAnyNullArgument(tileToEstimate, neighborTiles, neighborRegistrations);

            TileToEstimate = tileToEstimate;
            NeighborTiles = neighborTiles;
            NeighborRegistrations = neighborRegistrations;
            OverlapX = overlapX;
            OverlapY = overlapY;
        }

        private static void ThrowIfAnyNullArgument(Tile tileToEstimate, 
                                                   NeighborTileCollection neighborTiles, 
                                                   NeighborRegistrationCollection neighborRegistrations)
        {
            if (tileToEstimate == null) { throw new ArgumentNullException("tileToEstimate"); }
            if (neighborTiles == null) { throw new ArgumentNullException("neighborTiles"); }
            if (neighborRegistrations == null) { throw new ArgumentNullException("neighborRegistrations"); }
        }

        /// <summary>
        /// The strictest estimate. It uses only registrations marked valid, and only toward
        /// neighbors that have a position marked valid.
        /// </summary>
        public bool TryValidRegistrationsToValidNeighbors(out PointF position)
        {
            var estimates = GetEstimatesUsingValidRegistrationsToValidNeighbors();
            return TryCalculateWeightedPosition(estimates, out position);
        }

        /// <summary>
        /// Accepts registrations whether or not they are valid, but the neighbor must still have a
        /// valid position.
        /// </summary>
        public bool TryAnyRegistrationToValidNeighbors(out PointF position)
        {
            var estimates = GetEstimatesUsingAnyRegistrationToValidNeighbor();
            return TryCalculateWeightedPosition(estimates, out position);
        }

        /// <summary>
        /// Requires a valid registration, and accepts any neighbor that has a position, valid or
        /// not.
        /// </summary>
        public bool TryValidRegistrationsToAnyNeighbor(out PointF position)
        {
            var estimates = GetEstimatesUsingValidRegistrationToAnyNeighbor();
            return TryCalculateWeightedPosition(estimates, out position);
        }

        /// <summary>
        /// Uses no weighting. It returns the position implied by the single highest-scoring
        /// registration. On false, position is PointF.Empty.
        /// </summary>
        public bool TryBestRegistration(out PointF position)
        {
            position = PointF.Empty;
            var registration = FindBestRegistration();
            if (registration == null)
            {
                return false;   // No registration found
            }
            position = CalcEstimatedPositionFromRegistration(registration);
            return true;
        }

        /// <summary>
        /// Only registrations on sides that also have a neighbor tile are considered. Because
        /// bestScore starts at 0 and the comparison is strict, a score of 0 or below is never
        /// chosen. On equal scores the side met first wins. This method returns null when nothing
        /// qualifies.
        /// </summary>
        private TileRegistration FindBestRegistration()
        {
            TileRegistration bestRegistration = null;
            double bestScore = 0;
            foreach (var position in NeighborTiles.NeighborLocations)
            {
                TileRegistration registration;
                if (NeighborRegistrations.TryGetValue(position, out registration))
                {
                    if (registration.Score > bestScore)
                    {
                        bestScore = registration.Score;
                        bestRegistration = registration;
                    }
                }
            }
            return bestRegistration;
        }

        public bool TryAllRegistrations(out PointF position)
        {
            var estimates = GetEstimatesUsingAnyRegistrationToAnyNeighbor();
            return TryCalculateWeightedPosition(estimates, out position);
        }

        public bool TryAllRegistrationsWithinOverlapRange(out PointF position)
        {
            var estimates = GetEstimatesUsingAnyRegistrationWithinOverlapRange();
            return TryCalculateWeightedPosition(estimates, out position);
        }

        /// <summary>
        /// Limits estimates to the listed sides. A side counts only if it has both a neighbor tile
        /// and a registration, and the neighbor has a position. Validity is ignored.
        /// </summary>
        public bool TryAnyRegistrationsToSpecificNeighbor(out PointF position, params AdjacentPosition[] neighbors)
        {
            var estimates = GetEstimatesUsingAnyRegistrationToSpecificNeighbors(neighbors);
            return TryCalculateWeightedPosition(estimates, out position);
        }

        /// <summary>
        /// Ignores registration offsets entirely. Each validly placed neighbor on a registered side
        /// gives an estimate equal to its position plus the expected overlap offset.
        /// </summary>
        public bool TryTheoreticalOverlapToValidNeighbors(out PointF position)
        {
            var estimates = GetEstimatesUsingTheoreticalOverlapOnValidNeighbors();
            return TryCalculateWeightedPosition(estimates, out position);
        }

        /// <summary>
        /// Like the overlap estimate above, but for the given sides. A neighbor needs any position,
        /// not a valid one, plus a registration entry on that side.
        /// </summary>
        public bool TryTheoreticalOverlapToSpecificNeighbors(out PointF position, params AdjacentPosition[] neighbors)
        {
            var estimates = GetEstimatesUsingTheoreticalOverlapOnSpecificNeighbors(neighbors);
            return TryCalculateWeightedPosition(estimates, out position);
        }

        /// <summary>
        /// Each estimate is weighted by its registration score. A side is skipped when it has no
        /// neighbor tile or when that neighbor's position is missing or invalid.
        /// </summary>
        private EstimatedPositionCollection GetEstimatesUsingValidRegistrationsToValidNeighbors()
        {
            var estimates = new EstimatedPositionCollection();
            var poses = NeighborRegistrations.ValidRegistrations.NeighborLocations;
            foreach (var pos in poses)
            {
                var registration = NeighborRegistrations[pos];
                Tile neighbor;
                if (NeighborTiles.TryGetValue(pos, out neighbor))
                {
                    if (neighbor.HasPosition && neighbor.PositioningDetails.IsValidPosition)
                    {
                        var position = CalcEstimatedPositionFromRegistration(registration);
                        estimates.Add(pos, position, registration.Score, true);
                    }
                }
            }
            return estimates;
        }

        /// <summary>
        /// Same as the valid-to-valid estimate, except that it iterates over every registration
        /// side, not just the valid ones.
        /// </summary>
        private EstimatedPositionCollection GetEstimatesUsingAnyRegistrationToValidNeighbor()
        {
            var estimates = new EstimatedPositionCollection();
            var poses = NeighborRegistrations.NeighborLocations;
            foreach (var pos in poses)
            {
                var registration = NeighborRegistrations[pos];
                Tile neighbor;
                if (NeighborTiles.TryGetValue(pos, out neighbor))
                {
                    if (neighbor.HasPosition && neighbor.PositioningDetails.IsValidPosition)
                    {
                        var position = CalcEstimatedPositionFromRegistration(registration);
                        estimates.Add(pos, position, registration.Score, true);
                    }
                }
            }
            return estimates;
        }

        /// <summary>
        /// The loosest registration-based estimate: every registration toward any neighbor that has
        /// a position.
        /// </summary>
        private EstimatedPositionCollection GetEstimatesUsingAnyRegistrationToAnyNeighbor()
        {
            var estimates = new EstimatedPositionCollection();
            var poses = NeighborRegistrations.NeighborLocations;
            foreach (var pos in poses)
            {
                var registration = NeighborRegistrations[pos];
                Tile neighbor;
                if (NeighborTiles.TryGetValue(pos, out neighbor))
                {
                    if (neighbor.HasPosition)
                    {
                        var position = CalcEstimatedPositionFromRegistration(registration);
                        estimates.Add(pos, position, registration.Score, true);
                    }
                }
            }
            return estimates;
        }

        /// <summary>
        /// Like the any-to-any estimate, but a registration counts only if TileMath accepts its
        /// relative offset for that side. The check uses this tile's image size and
        /// OverlapX/OverlapY.
        /// </summary>
        private EstimatedPositionCollection GetEstimatesUsingAnyRegistrationWithinOverlapRange()
        {
            var estimates = new EstimatedPositionCollection();
            var poses = NeighborRegistrations.NeighborLocations;
            foreach (var pos in poses)
            {
                var registration = NeighborRegistrations[pos];
                Tile neighbor;
                if (NeighborTiles.TryGetValue(pos, out neighbor))
                {
                    if (neighbor.HasPosition)
                    {
                        var imageSize = TileToEstimate.ImageSize;
                        var registrationRelativePosition = registration.RelativePosition;
                        if (TileMath.IsRelativePositionWithinOverlapLimits(registrationRelativePosition, pos, imageSize, OverlapX, OverlapY))
                        {
                            var position = CalcEstimatedPositionFromRegistration(registration);
                            estimates.Add(pos, position, registration.Score, true);
                        }
                    }
                }
            }
            return estimates;
        }


        /// <summary>
        /// Sides without both a neighbor tile and a registration are skipped silently. An empty
        /// list therefore gives an empty collection, and the caller gets false.
        /// </summary>
        private EstimatedPositionCollection GetEstimatesUsingAnyRegistrationToSpecificNeighbors(params AdjacentPosition[] neighbors)
        {
            var estimates = new EstimatedPositionCollection();
            foreach (var neighbor in neighbors)
            {
                Tile neighborTile;
                TileRegistration registration;
                if (NeighborTiles.TryGetValue(neighbor, out neighborTile)
                    && NeighborRegistrations.TryGetValue(neighbor, out registration))
                {
                    if (neighborTile.HasPosition)
                    {
                        var estimatedPosition = CalcEstimatedPositionFromRegistration(registration);
                        estimates.Add(neighbor, estimatedPosition, registration.Score, true);
                    }
                }
            }
            return estimates;
        }

        /// <summary>
        /// The iteration already covers only valid registrations, so the inner IsValid check always
        /// passes here.
        /// </summary>
        private EstimatedPositionCollection GetEstimatesUsingValidRegistrationToAnyNeighbor()
        {
            var estimates = new EstimatedPositionCollection();
            var poses = NeighborRegistrations.ValidRegistrations.NeighborLocations;
            foreach (var pos in poses)
            {
                var registration = NeighborRegistrations[pos];
                Tile neighbor;
                if (NeighborTiles.TryGetValue(pos, out neighbor))
                {
                    if (neighbor.HasPosition)
                    {
                        if (registration.IsValid)
                        {
                            var position = CalcEstimatedPositionFromRegistration(registration);
                            estimates.Add(pos, position, registration.Score, true);
                        }
                    }
                }
            }
            return estimates;
        }

        /// <summary>
        /// Iterates registration sides only to choose which neighbors to use. The registrations
        /// themselves are not read.
        /// </summary>
        private EstimatedPositionCollection GetEstimatesUsingTheoreticalOverlapOnValidNeighbors()
        {
            var estimates = new EstimatedPositionCollection();
            var poses = NeighborRegistrations.NeighborLocations;
            foreach (var pos in poses)
            {
                Tile neighbor;
                if (NeighborTiles.TryGetValue(pos, out neighbor))
                {
                    if (neighbor.HasPosition && neighbor.PositioningDetails.IsValidPosition)
                    {
                        var estimatedPosition = CalcEstimatedPositionFromOverlap(pos);
                        // Every overlap estimate gets the same weight of 1, because there is no
                        // registration score to use.
                        estimates.Add(pos, estimatedPosition, 1, true);
                    }
                }
            }
            return estimates;
        }

        private EstimatedPositionCollection GetEstimatesUsingTheoreticalOverlapOnSpecificNeighbors(params AdjacentPosition[] neighbors)
        {
            var estimates = new EstimatedPositionCollection();
            foreach (var pos in neighbors)
            {
                Tile neighbor;
                if (NeighborTiles.TryGetValue(pos, out neighbor))
                {
                    if (neighbor.HasPosition && NeighborRegistrations.ContainsKey(pos))
                    {
                        var estimatedPosition = CalcEstimatedPositionFromOverlap(pos);
                        estimates.Add(pos, estimatedPosition, 1, true);
                    }
                }
            }
            return estimates;
        }

        /// <summary>
        /// Fails with PointF.Empty when there are no estimates or when the collection reports it
        /// cannot calculate a weighted position. Otherwise it returns the collection's weighted
        /// position.
        /// </summary>
        private static bool TryCalculateWeightedPosition(EstimatedPositionCollection estimates, out PointF position)
        {
            position = PointF.Empty;
            if (estimates.Count == 0)
            {
                return false;
            }
            if (estimates.CanCalculateWeightedPositions())
            {
                position = estimates.CalcWeightedPosition();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds the theoretical offset for this side to the neighbor's position. The offset comes
        /// from this tile's image size and the configured overlaps. The caller must have confirmed
        /// that the neighbor exists, because the indexer is used directly.
        /// </summary>
        private PointF CalcEstimatedPositionFromOverlap(AdjacentPosition neighborPos)
        {
            var overlap = TileMath.CalcRelativePosition(TileToEstimate.ImageSize, neighborPos, OverlapX, OverlapY);
            var neighbor = NeighborTiles[neighborPos];
            var estimatedPosition = PointMath.Add(neighbor.Position, overlap);
            return estimatedPosition;
        }

        /// <summary>
        /// The registration's ReferenceTile identifies which neighbor the relative offset is
        /// measured from. The estimate is that neighbor's position plus the offset.
        /// </summary>
        private PointF CalcEstimatedPositionFromRegistration(TileRegistration registration)
        {
            Tile reference;
            if (NeighborTiles.TryGetTile(registration.ReferenceTile, out reference))
            {
                return PointMath.Add(reference.Position, registration.RelativePosition);
            }
            // This is reached when a registration points at a tile that is not in NeighborTiles.
            // That happens only if the two collections were built inconsistently.
            throw new InvalidOperationException("Neighbor tile is missing in neighbor collection");
        }
    }
}
