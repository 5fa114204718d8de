/*
 * Answers counting and averaging questions about a tile set and its registrations. The count and
 * ratio methods look at one tile's neighbors, optionally narrowed to given directions.
 * MeanRelativePosition scans the whole registration collection for one direction. Both properties
 * are public and settable, and every method reads them at call time.
 */
using System;
using System.Drawing;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Alignment
{
    public class TileRegistrationStatistics
    {
        #region Properties

        public TileSet TileSet { get; set; }
        public TileRegistrationCollection TileRegistrations { get; set; }

        #endregion

        public TileRegistrationStatistics(TileSet tileSet, TileRegistrationCollection registrations)
        {
            this.TileSet = tileSet;
            this.TileRegistrations = registrations;
        }

        /// <summary>
        /// Passing no directions, or null, counts all neighbors; the same rule holds for every
        /// method that takes neighborsToInclude.
        /// </summary>
        public int NumberOfExistingNeighborTiles(Tile tile, params AdjacentPosition[] neighborsToInclude)
        {
            var neighbors = this.TileSet.GetAllNeighbors(tile);
            if (ShouldFilter(neighborsToInclude))
            {
                neighbors = neighbors.Filter(neighborsToInclude);
            }

            return neighbors.Count;
        }

        public int NumberOfExistingNeighborRegistrations(Tile tile, params AdjacentPosition[] neighborsToInclude)
        {
            var registrations = TileRegistrations.GetRegistrationsToNeighbors(tile);
            if (ShouldFilter(neighborsToInclude))
            {
                registrations = registrations.Filter(neighborsToInclude);
            }

            return registrations.Count;
        }

        public int NumberOfValidNeighborRegistrations(Tile tile, params AdjacentPosition[] neighborsToInclude)
        {
            var registrations = TileRegistrations.GetRegistrationsToNeighbors(tile);
            if (ShouldFilter(neighborsToInclude))
            {
                registrations = registrations.Filter(neighborsToInclude);
            }

            return registrations.CountValid;
        }
        
        private static bool ShouldFilter(AdjacentPosition[] neighborFilter)
        {
            return neighborFilter != null && neighborFilter.Length > 0;
        }
        
        /// <summary>
        /// Returns 0 when the tile has no registrations instead of dividing by zero. Example: 3
        /// registrations of which 2 are valid give 0.667.
        /// </summary>
        public double RatioValidRegistrationToExistingRegistrations(Tile tile, params AdjacentPosition[] neighborsToInclude)
        {
            var numRegistrations = this.NumberOfExistingNeighborRegistrations(tile, neighborsToInclude);
            if (numRegistrations == 0) { return 0.0d; }

            var numValidRegistrations = NumberOfValidNeighborRegistrations(tile, neighborsToInclude);
            return 1.0d * numValidRegistrations / numRegistrations;
        }

        /// <summary>
        /// Measures against neighbor tiles, so missing registrations lower the ratio. Example: 4
        /// neighbors and 2 valid registrations give 0.5, and no neighbors gives 0.
        /// </summary>
        public double RatioValidRegistrationToExistingNeighborTiles(Tile tile, params AdjacentPosition[] neighborsToInclude)
        {
            var numTiles = this.NumberOfExistingNeighborTiles(tile, neighborsToInclude);
            if (numTiles == 0) { return 0.0d; }

            var numValidRegistrations = NumberOfValidNeighborRegistrations(tile, neighborsToInclude);
            return 1.0d * numValidRegistrations / numTiles;
        }

        /// <summary>
        /// Discards the sigma from the full overload.
        /// </summary>
        public PointF MeanRelativePosition(AdjacentPosition registrationDirection, bool excludeInvalids)
        {
            PointF unusedSigma;
            return this.MeanRelativePosition(registrationDirection, excludeInvalids, out unusedSigma);
        }

        /// <summary>
        /// Throws InvalidOperationException when no registration points in the requested direction,
        /// or no valid one when excludeInvalids is set, so callers must expect it on sparse tile
        /// sets.
        /// </summary>
        public PointF MeanRelativePosition(AdjacentPosition registrationDirection, bool excludeInvalids, out PointF sigma)
        {
            var stats = new PointStatistics();

            this.AddRelevantRegistrationsToStats(excludeInvalids, registrationDirection, stats);
            if (stats.Count == 0)
            {
                throw new InvalidOperationException("No average can be calculated if there are no (valid) registrations");
            }
            
            var relativePosition = stats.Mean;
            sigma = stats.Sigma;
            return relativePosition;
        }

        private void AddRelevantRegistrationsToStats(bool excludeInvalids,
                                                     AdjacentPosition registrationDirection,
                                                     PointStatistics pointStatistics)
        {
            foreach (TileRegistration tileReg in this.TileRegistrations)
            {
                // Validity is checked on the stored registration, before any inversion.
                if (excludeInvalids && !tileReg.IsValid) { continue; }
                
                TileRegistration usedReg;
                if (IsInRequestedDirection(registrationDirection, tileReg, out usedReg))
                {
                    pointStatistics.AddData(usedReg.RelativePosition);
                }
            }
        }

        /// <summary>
        /// Looks at where ReferenceTile lies as seen from Tile. A registration in the opposite
        /// direction is swapped for its Inverse, so registrations stored either way round add to
        /// the same mean. For example, for a Right request, a registration whose reference lies
        /// Left is counted through its inverse.
        /// </summary>
        private static bool IsInRequestedDirection(AdjacentPosition direction, TileRegistration tileReg, out TileRegistration tileRegToUse)
        {
            tileRegToUse = tileReg;
            var positioningDirection = tileReg.Tile.GetPositioningOfNeighbor(tileReg.ReferenceTile);

            if (positioningDirection == direction.GetOpposite())
            {
                tileRegToUse = tileReg.Inverse;
                positioningDirection = positioningDirection.GetOpposite();
            }

            return positioningDirection == direction;
        }
    }
}
