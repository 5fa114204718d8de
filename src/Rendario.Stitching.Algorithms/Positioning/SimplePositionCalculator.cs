/*
 * Places tiles one at a time, in the order of the tile set's row-by-row iterator, using only the
 * registrations to each tile's top and left neighbors. The first tile becomes the reference and
 * keeps its unaligned position. Other tiles take the weighted estimate from valid registrations to
 * validly placed neighbors. If no such estimate exists, FallbackStrategy picks a backup position,
 * which is stored as not valid. Pinned tiles are skipped, so the prepare hooks unpin the first
 * tile when it must be set again.
 */
using System.Drawing;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Positioning
{
    public class SimplePositionCalculator : BasePositionCalculator
    {
        public FallbackStrategy FallbackStrategy { get; set; }

        /// <summary>
        /// Only these two sides are used, both for the registrations and for the neighbors passed
        /// to the estimator.
        /// </summary>
        private AdjacentPosition[] RegistrationDirections { get; set; }

        public SimplePositionCalculator(ILogger<SimplePositionCalculator> logger) : base(logger)
        {
            InitCalculator();
        }

        public SimplePositionCalculator(TileSet tileSet, TileRegistrationCollection registrations,
            ILogger<SimplePositionCalculator> logger) : base(tileSet, registrations, logger)
        {
            InitCalculator();
        }

        private void InitCalculator()
        {
            // Balanced is the default until a caller sets another strategy.
            FallbackStrategy = FallbackStrategy.Balanced;
            RegistrationDirections = new[] { AdjacentPosition.Top, AdjacentPosition.Left };
        }

        public override string DisplayName
        {
            get { return "Simple Position Calculator"; }
        }

        public override bool SupportsSparseSets
        {
            get { return true; }
        }

        public override bool SupportsNonUniformTileSizes
        {
            get { return false; }
        }

        protected override TileSetIterator GetTileSetIterator()
        {
            return TileSet.Tiles.GetRowByRowIterator();
        }

        protected override void CalculateTilePositionSingleOperation(Tile tile)
        {
            CalcTilePosition(tile);
        }

        /// <summary>
        /// A full recalculation always unpins the first tile, so CalcTilePosition resets it as the
        /// reference.
        /// </summary>
        protected override void CalculateAllPositionsPrepare()
        {
            var tileMn = TileSet.Tiles.FirstTile;
            tileMn.PositioningDetails.IsPinnedPosition = false;
        }

        /// <summary>
        /// On recalculation the first tile is unpinned, and so reset, only when its position is not
        /// valid. A valid first tile keeps its pin and is skipped.
        /// </summary>
        protected override void RecalculateInvalidPositionsPrepare()
        {
            var tile = TileSet.Tiles.FirstTile;
            if (!tile.PositioningDetails.IsValidPosition)
            {
                tile.PositioningDetails.IsPinnedPosition = false;
            }
        }

        protected override void CalculateAllPositionsIterationStep(Tile tile)
        {
            CalcTilePosition(tile);
        }

        protected override void RecalculateInvalidPositionsIterationStep(Tile tile)
        {
            CalcTilePosition(tile);
        }

        /// <summary>
        /// Pinned tiles are left untouched. The first tile is made the reference. Every other tile
        /// is placed from its top and left neighbors.
        /// </summary>
        private void CalcTilePosition(Tile tile)
        {
            if (!tile.PositioningDetails.IsPinnedPosition)
            {
                if (tile == TileSet.Tiles.FirstTile)
                {
                    SetAsReferenceTile(tile);
                }
                else
                {
                    var registrations = TileRegistrations.GetRegistrationsToNeighbors(tile).Filter(RegistrationDirections);
                    var neighbors = TileSet.GetNeighbors(tile, RegistrationDirections);
                    DetermineOptimumPosition(tile, neighbors, registrations);
                }
            }
        }

        /// <summary>
        /// Sets the tile to its unaligned position and marks that position valid. It then pins the
        /// tile so that later passes skip it.
        /// </summary>
        private static void SetAsReferenceTile(Tile tile)
        {
            tile.PositioningDetails.SetToCalculated(tile.PositioningDetails.UnalignedPosition, true);
            tile.PositioningDetails.IsPinnedPosition = true;
            tile.PositioningDetails.RequiresManualCorrection = false;
        }

        /// <summary>
        /// The strict estimate is used first. If it succeeds, the position is marked valid and no
        /// manual correction is needed.
        /// </summary>
        private void DetermineOptimumPosition(Tile tile, NeighborTileCollection neighbors, 
                                              NeighborRegistrationCollection registrations)
        {
            PointF pos;
            var estimator = new PositionEstimator(tile, neighbors, registrations, TileSet.OverlapX, TileSet.OverlapY);

            if (estimator.TryValidRegistrationsToValidNeighbors(out pos))
            {
                tile.PositioningDetails.SetToCalculated(pos, true);
                tile.PositioningDetails.RequiresManualCorrection = false;
                return;
            }

            // Whatever the backup source, the position is stored as not valid, so later checks can
            // still treat this tile as unanchored.
            var backupPosition = GetBackupPosition(tile, estimator);
            tile.PositioningDetails.SetToCalculated(backupPosition, false);
            // Manual correction is flagged only when no top or left registration is valid. A tile
            // with valid registrations to invalidly placed neighbors is not flagged.
            var requiresManual = (registrations.CountValid == 0);
            tile.PositioningDetails.RequiresManualCorrection = requiresManual;
        }

        /// <summary>
        /// Starts from the unaligned position and replaces it only when the chosen strategy's
        /// estimate succeeds. A strategy value not listed here also leaves the unaligned position.
        /// </summary>
        private PointF GetBackupPosition(Tile tile, PositionEstimator estimator)
        {
            var backupPosition = tile.PositioningDetails.UnalignedPosition;
            switch (FallbackStrategy)
            {
                case FallbackStrategy.FavorTheoreticalAlignment:
                    {
                        PointF pos;
                        if (estimator.TryTheoreticalOverlapToSpecificNeighbors(out pos, RegistrationDirections))
                        {
                            backupPosition = pos;
                        }
                    }
                    break;
                case FallbackStrategy.FavorLocalAlignment:
                    {
                        PointF pos;
                        if (estimator.TryAllRegistrations(out pos))
                        {
                            backupPosition = pos;
                        }
                    }
                    break;
                // First tries valid registrations to any positioned neighbor. If that fails, it
                // falls back to the theoretical overlap from the top and left neighbors.
                case FallbackStrategy.Balanced:
                    {
                        PointF position;
						if (estimator.TryValidRegistrationsToAnyNeighbor(out position))
						{
							backupPosition = position;
						}
						else if (estimator.TryTheoreticalOverlapToSpecificNeighbors(out position, RegistrationDirections))
						{
							backupPosition = position;
						}
					}
					break;
            }
            return backupPosition;
        }
    }
}
