/*
 * Runs tile position calculations over a tile set through the inherited tile-set worker, leaving
 * the actual positioning maths to subclasses. A single tile goes through ProcessSingleTile, which
 * leads to CalculateTilePositionSingleOperation and then the TilePositionChanged event. A
 * whole-set run first sets the calcInvalidTilesOnly flag and then calls ProcessTileSet. The sealed
 * overrides read that flag to pick the matching prepare hook and per-tile step. Tile registrations
 * are checked before either kind of run.
 */
using Rendario.Stitching.Types;
using Rendario.Stitching.Utility;
using Microsoft.Extensions.Logging;
using System;

namespace Rendario.Stitching.Algorithms.Positioning
{

    /// <summary>
    /// Methods and logic shared between multiple derived classes...
    /// </summary>
    public abstract class BasePositionCalculator : TileSetWorker, ITileSetPositionCalculator
    {
        #region Fields

        private readonly ILogger<BasePositionCalculator> logger;
        /// <summary>
        /// Mode flag for whole-set runs, set by CalculateAllPositions and
        /// RecalculateInvalidPositions before ProcessTileSet and read by the prepare and
        /// iteration-step overrides; single-tile calculation ignores it.
        /// </summary>
        private bool calcInvalidTilesOnly = false;

        #endregion

        #region Constructors

        /// <summary>
        /// TileRegistrations is not assigned here, so it has to be set before any calculation; the
        /// sealed precondition overrides check for registrations first.
        /// </summary>
        protected BasePositionCalculator(ILogger<BasePositionCalculator> logger)
            : base(logger)
        {
            this.logger = logger;
        }

        protected BasePositionCalculator(TileSet tileSet, TileRegistrationCollection tileRegistrations, ILogger<BasePositionCalculator> logger)
            : base(tileSet, logger)
        {
            this.logger = logger;
            this.TileRegistrations = tileRegistrations;
        }

        #endregion

        #region Overriden Methods

        /// <summary>
        /// Return the tileset iteration mode that implementers require
        /// </summary>
        protected abstract TileSetIterator GetTileSetIterator();

        /// <summary>
        /// Implement execution logic for the position calculator
        /// </summary>
        protected abstract void CalculateAllPositionsIterationStep(Tile tile);

        /// <summary>
        /// Implement recalculation of invalid position per tile logic.
        /// </summary>
        protected abstract void RecalculateInvalidPositionsIterationStep(Tile tile);

        /// <summary>
        /// Used only by the single-tile path, whatever the current mode flag holds.
        /// </summary>
        protected abstract void CalculateTilePositionSingleOperation(Tile tile);

        #endregion

        #region ITileSetPositionCalculator

        #region Methods

        #region Events

        /// <summary>
        /// Raised once after each single-tile calculation and once for each iterated tile that was
        /// actually calculated; tiles skipped in invalid-only mode raise nothing.
        /// </summary>
        public event EventHandler<TileEventArgs> TilePositionChanged;
        private void OnTilePositionChanged(Tile tile)
        {
            TilePositionChanged?.Invoke(this, new TileEventArgs(tile));
        }

        #endregion

        /// <summary>
        /// Calculate position for one tile against all available compatible tiles
        /// </summary>
        /// <param name="tile">Tile to calculate position(s) for</param>
        public void CalculateTilePosition(Tile tile)
        {
            logger.LogInformation("CalculateTilePosition, {tile}", tile);
            // This path reaches the sealed single-tile overrides, so registrations are checked and
            // the event fires after the subclass operation.
            ProcessSingleTile(tile);
        }

        /// <summary>
        /// Calculate positions for all registered tile in the tilecollections.
        /// </summary>
        public TileSetWorkerResults CalculateAllPositions()
        {
            logger.LogInformation("CalculateAllPositions");
            // Reset explicitly so that an earlier RecalculateInvalidPositions call cannot leave
            // this instance in invalid-only mode.
            calcInvalidTilesOnly = false;
            return ProcessTileSet();
        }

        /// <summary>
        /// Recalculate positions for tiles that do not have a valid position - after or mid other calculations
        /// </summary>
        public TileSetWorkerResults RecalculateInvalidPositions()
        {
            logger.LogInformation("RecalculateInvalidPositions");
            calcInvalidTilesOnly = true;
            return ProcessTileSet();
        }

        #endregion

        #region Method overrides call backs
        protected sealed override void ProcessSingleTileCheckPreconditions(Tile tile, params object[] parameters)
        {
            // Registrations are checked before the base checks, so a missing collection is
            // reported first.
            ThrowIfNoTileRegistrations();
            base.ProcessSingleTileCheckPreconditions(tile, parameters);
        }

        protected sealed override void ProcessSingleTileExecute(Tile tile, params object[] parameters)
        {
            CalculateTilePositionSingleOperation(tile);
            OnTilePositionChanged(tile);
        }

        protected sealed override void ProcessTileSetCheckPreconditions(params object[] parameters)
        {
            ThrowIfNoTileRegistrations();
            base.ProcessTileSetCheckPreconditions(parameters);
        }

        protected sealed override TileSetIterator ProcessTileSetGetIterator(params object[] parameters)
        {
            return GetTileSetIterator();
        }

        /// <summary>
        /// Base preparation runs before the mode-specific hook, so subclasses can rely on whatever
        /// the base has set up.
        /// </summary>
        protected sealed override void ProcessTileSetPrepare(params object[] parameters)
        {
            base.ProcessTileSetPrepare(parameters);
            if (calcInvalidTilesOnly)
            {
                RecalculateInvalidPositionsPrepare();
            }
            else
            {
                CalculateAllPositionsPrepare();
            }
        }

        /// <summary>
        /// Returns true for every tile, including tiles skipped because they already hold a valid
        /// position.
        /// </summary>
        protected sealed override bool ProcessTileSetIterationStep(Tile tile, params object[] parameters)
        {
            if (CalculateTileIfRequired(tile))
            {
                OnTilePositionChanged(tile);
            }
            return true;
        }

        #endregion

        #region Virtual methods

        /// <summary>
        /// Returns whether the tile was calculated. For example, in invalid-only mode a tile whose
        /// IsValidPosition is true is skipped and gives false, so no event is raised for it; in
        /// full mode every tile is calculated and gives true.
        /// </summary>
        private bool CalculateTileIfRequired(Tile tile)
        {
            bool result = false;
            if (calcInvalidTilesOnly)
            {
                if (!tile.PositioningDetails.IsValidPosition)
                {
                    RecalculateInvalidPositionsIterationStep(tile);
                    result = true;
                }
            }
            else
            {
                CalculateAllPositionsIterationStep(tile);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Optional hook for subclasses, run once before iteration in full mode.
        /// </summary>
        protected virtual void CalculateAllPositionsPrepare()
        {
            // no op
        }

        protected virtual void RecalculateInvalidPositionsPrepare()
        {
            // no op
        }

        #endregion

        #region Progress message implementation

        protected sealed override string GetProgressMessageProcessBegin()
        {
            return "Calculating optimum tile positions...";
        }

        protected sealed override string GetProgressMessageProcessComplete()
        {
            return "Position calculations completed.";
        }

        /// <summary>
        /// Indices are shown one higher than passed, so row 0, column 2 appears as [1,3].
        /// </summary>
        protected sealed override string GetProgressMessageIterationStepBegin(int row, int column, Tile tile)
        {
            return string.Format("Calculating position for tile [{0},{1}]...", row + 1, column + 1);
        }

        protected sealed override string GetProgressMessageIterationStepComplete(int row, int column, Tile tile)
        {
            return string.Format("Calculated position for tile [{0},{1}].", row + 1, column + 1);
        }

        #endregion

        #endregion

    }

}
