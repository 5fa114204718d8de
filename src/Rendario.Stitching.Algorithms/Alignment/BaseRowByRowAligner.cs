/*
 * Registers the tiles of a tile set against their adjacent neighbors, and leaves finding the
 * pairwise shift to a subclass through RegisterToNeighbor. It works either on the whole set,
 * walked row by row, or on one tile with neighbor positions chosen by the caller. Both paths run
 * through the TileSetWorker template: precondition checks, then for each tile
 * RegisterTileToNeighbors loads the images, registers against each existing neighbor and stores
 * the result in the shared TileRegistrations. After that the optional validator checks that tile's
 * registrations and TileAlignmentChanged is raised. A full run first clears TileRegistrations and
 * resets the validator, and after the last tile it calls the validator's ValidateAll. Right before
 * each validation, AssignDataToHelper hands the validator the worker's current TileSet and
 * TileRegistrations, so it never works on stale references.
 */
using System;
using System.ComponentModel;
using Rendario.Common.Cache;
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment
{
    /// <summary>
    /// Subclasses supply only the pairwise registration; neighbor selection, storage, validation
    /// and event raising are fixed here.
    /// </summary>
    public abstract class BaseRowByRowAligner : TileSetWorker, ITileSetAligner
    {
        /// <summary>
        /// Set once by the subclass constructor and returned unchanged by DisplayName.
        /// </summary>
        private readonly string displayName;
        private readonly ILogger<BaseRowByRowAligner> logger;

        /// <summary>
        /// Raised once per processed tile, after its registrations are validated, in both full-set
        /// and single-tile runs; it carries the tile and only that tile's new neighbor
        /// registrations.
        /// </summary>
        public event EventHandler<TileEventArgs> TileAlignmentChanged;

        [Browsable(true)]
        public override string DisplayName
        {
            get { return displayName; }
        }

        /// <summary>
        /// Optional; when null, every reset and validation call in this class is skipped.
        /// </summary>
        [Category("Tuning")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public ITileRegistrationValidator RegistrationValidator { get; set; }

        protected BaseRowByRowAligner(string displayName, ILogger<BaseRowByRowAligner> logger) : base(logger)
        {
            this.displayName = displayName;
            this.logger = logger;
        }

        /// <summary>
        /// Called once per existing neighbor with both images already loaded; the result is stored
        /// through TileRegistrations.Replace and added to the tile's collection.
        /// </summary>
        protected abstract TileRegistration RegisterToNeighbor(RawImage imageToRegister, RawImage neighborImage, AdjacentPosition neighborLocation, Tile tileToRegister, Tile neigborTile);

        protected void OnTileAlignmentChanged(Tile tile, NeighborRegistrationCollection registrations)
        {
            TileAlignmentChanged?.Invoke(this, new TileEventArgs(tile, registrations));
        }

        #region ITileSetAligner implementation

        #region Constructing/Calling methods

        /// <summary>
        /// Runs the complete worker pipeline: preconditions, prepare, row-by-row iteration, then
        /// completion with global validation.
        /// </summary>
        public TileSetWorkerResults RegisterTileSet()
        {
            logger.LogInformation("RegisterTileSet");
            return ProcessTileSet();
        }

        public void RegisterTile(Tile tileToRegister, AdjacentPosition neighborToRegisterTo)
        {
            RegisterTile(tileToRegister, new[] { neighborToRegisterTo });
        }

        /// <summary>
        /// The base worker passes extra arguments as object[], so the positions are packed here and
        /// unpacked again in the precondition and execute overrides.
        /// </summary>
        public void RegisterTile(Tile tileToRegister, AdjacentPosition[] neighborsToRegisterTo)
        {
            logger.LogInformation("RegisterTile, {tileToRegister}, {neighborsToRegisterTo}", tileToRegister, neighborsToRegisterTo);
            ProcessSingleTile(tileToRegister, AdjacentPositions.ToUntypedParamsArray(neighborsToRegisterTo));
        }

        /// <summary>
        /// Reruns global validation on the stored registrations without registering anything again.
        /// </summary>
        public void ReevaluateRegistrationsValidity()
        {
            logger.LogInformation("ReevaluateRegistrationsValidity");
            CheckValidityOfAllRegistrations();
        }

        #endregion

        #endregion

        #region Overrides of TileSetWorker

        /// <summary>
        /// Overridden to indicate that this implementation supports sparse tilesets.
        /// </summary>
        public override bool SupportsSparseSets { get { return true; } }

        /// <summary>
        /// Overridden to indicate that this implementation does not (yet) support tilesets with varying
        /// tile sizes.
        /// </summary>
        public override bool SupportsNonUniformTileSizes { get { return false; } }

        /// <summary>
        /// Reset registration validation logic.
        /// </summary>
        protected override void ResetInternals()
        {
            if (RegistrationValidator != null)
            {
                RegistrationValidator.Reset();
            }

            base.ResetInternals();
        }

        /// <summary>
        /// Reset registration validation logic.
        /// </summary>
        protected override void OnNewTileSet()
        {
            if (RegistrationValidator != null)
            {
                RegistrationValidator.Reset();
            }

            base.OnNewTileSet();
        }

        /// <summary>
        /// Overridden to add implementation-specific checks for RegisterTiles (aka ProcessSingleTile)
        /// </summary>
        protected override void ProcessSingleTileCheckPreconditions(Tile tileToRegister, params object[] parameters)
        {
            // Throws before any image is loaded if no image provider is set or if any requested
            // neighbor position has no tile.
            ThrowIfNoImageProvider();
            AdjacentPosition[] neighborPositions = AdjacentPositions.FromUntypedParamsArray(parameters);
            ThrowIfNeighborsDoNotExist(tileToRegister, neighborPositions);

            // Created lazily so that a single-tile call before any full run still has a collection
            // to Replace into; existing registrations of other tiles are kept.
            AssureTileRegistrationCollectionExists();

            base.ProcessSingleTileCheckPreconditions(tileToRegister, parameters);
        }

        /// <summary>
        /// Implementation-specific execution logic for ProcessSingleTile
        /// </summary>
        protected override void ProcessSingleTileExecute(Tile tile, params object[] parameters)
        {
            AdjacentPosition[] neighborPositions = AdjacentPositions.FromUntypedParamsArray(parameters);

            // Unlike a full run, registration here is only to the caller's positions, which may
            // include Right or Bottom.
            NeighborRegistrationCollection registrations = RegisterTileToNeighbors(tile, neighborPositions);

            CheckValidityOfTileRegistrations(tile, registrations);

            OnTileAlignmentChanged(tile, registrations);
        }

        /// <summary>
        /// Prerequisites for this algorithm
        /// </summary>
        protected override void ProcessTileSetCheckPreconditions(params object[] parameters)
        {
            ThrowIfNoImageProvider();
            AssureTileRegistrationCollectionExists();
            base.ProcessTileSetCheckPreconditions(parameters);
        }

        private void AssureTileRegistrationCollectionExists()
        {
            if (TileRegistrations == null)
            {
                TileRegistrations = new TileRegistrationCollection();
            }
        }

        /// <summary>
        ///  Implementation-specific actions for aligning a complete tile set
        /// </summary>
        protected override TileSetIterator ProcessTileSetGetIterator(params object[] parameters)
        {
            // Row-by-row order ensures that a tile's top and left neighbors were visited before
            // it.
            return TileSet.Tiles.GetRowByRowIterator();
        }

        /// <summary>
        /// Prepare for running a full set of tiles
        /// </summary>
        protected override void ProcessTileSetPrepare(params object[] parameters)
        {
            // Drops registrations from earlier runs so the pass starts from an empty collection.
            TileRegistrations.Clear();

            if (RegistrationValidator != null)
            {
                RegistrationValidator.Reset();
            }

            base.ProcessTileSetPrepare(parameters);
        }

        protected override bool ProcessTileSetIterationStep(Tile tile, params object[] parameters)
        {
            // Only Top and Left are used, so in a full run each adjacent pair is registered once,
            // from the later tile of the pair.
            AdjacentPosition[] neighborsToUse = DetermineNeighborsToUse(tile);

            NeighborRegistrationCollection registrations =
                RegisterTileToNeighbors(tile, neighborsToUse);

            CheckValidityOfTileRegistrations(tile, registrations);

            OnTileAlignmentChanged(tile, registrations);

            // The step result reports whether this tile got a usable registration; see
            // IsConsideredSuccessful.
            return IsConsideredSuccessful(tile, neighborsToUse);
        }

        protected override void ProcessTileSetComplete(TileSetWorkerResults results, params object[] parameters)
        {
            // Runs after every tile is registered, so the validator can judge all pairs together.
            CheckValidityOfAllRegistrations();
            base.ProcessTileSetComplete(results, parameters);
        }

        /// <summary>
        /// Message that can be reported when the overall process starts.
        /// </summary>
        protected override string GetProgressMessageProcessBegin()
        {
            return "Registering tile set...";
        }

        /// <summary>
        /// Message that can be reported when the overall process completes.
        /// </summary>
        protected override string GetProgressMessageProcessComplete()
        {
            return "Tile set registration completed.";
        }

        /// <summary>
        /// Message that can be reported when a single step starts.
        /// </summary>
        protected override string GetProgressMessageIterationStepBegin(int row, int column, Tile tile)
        {
            // Row and column are shown one-based: tile.Row 1 and tile.Column 2 give "Registering
            // tile [2,3]...".
            return string.Format("Registering tile [{0},{1}]...", tile.Row + 1, tile.Column + 1);
        }

        /// <summary>
        /// Message that can be reported when a single step completes.
        /// </summary>
        protected override string GetProgressMessageIterationStepComplete(int row, int column, Tile tile)
        {
            return string.Format("Registered tile [{0},{1}].", tile.Row + 1, tile.Column + 1);
        }

        #endregion

        #region Implementation


        /// <summary>
        /// In a dense grid the top-left tile gets an empty array, other first-row tiles get only
        /// Left, and first-column tiles get only Top.
        /// </summary>
        private AdjacentPosition[] DetermineNeighborsToUse(Tile tile)
        {
            var neighbors = new System.Collections.Generic.List<AdjacentPosition>();

            if (TileSet.HasNeighbor(tile, AdjacentPosition.Top))
            {
                neighbors.Add(AdjacentPosition.Top);
            }
            if (TileSet.HasNeighbor(tile, AdjacentPosition.Left))
            {
                neighbors.Add(AdjacentPosition.Left);
            }

            return neighbors.ToArray();
        }

        private bool IsConsideredSuccessful(Tile tile, AdjacentPosition[] applicableNeighbors)
        {
            // A tile with no top or left neighbor counts as successful even without registrations;
            // otherwise at least one registration must be counted valid.
            bool wasSuccessful =
                TileRegistrations.GetRegistrationsToNeighbors(tile).CountValid > 0
                || applicableNeighbors.Length == 0;
            return wasSuccessful;
        }

        private NeighborRegistrationCollection RegisterTileToNeighbors(Tile tile, params AdjacentPosition[] neighborPositions)
        {
            // If the tile's image reference is null, the method returns this empty collection and
            // registers nothing.
            var registrations = new NeighborRegistrationCollection(tile.TileKey);

            using (Reference<RawImage> referenceTileImage = TileImageProvider.GetImage(tile))
            {
                if (referenceTileImage != null)
                {
                    RawImage tileImage = referenceTileImage.Resource;
                    foreach (var neighborPos in neighborPositions)
                    {
                        // Positions without a neighbor are skipped silently here; the single-tile
                        // path already threw for them in its preconditions.
                        if (TileSet.HasNeighbor(tile, neighborPos))
                        {
                            ReportSubProgress(tile, neighborPos);

                            TileRegistration registration = GetNeighborAndRegister(tile, tileImage, neighborPos);
                            if (registration != null)
                            {
                                registrations.Add(neighborPos, registration);
                            }
                        }
                    }
                }
            }

            return registrations;
        }

        private void ReportSubProgress(Tile tile, AdjacentPosition neighborPos)
        {
            // The neighbor position is appended to the step-begin text, so the message reads
            // "Registering tile [2,3]..." followed by "to", the position name and "neighbor".
            string message = GetProgressMessageIterationStepBegin(tile.Row, tile.Column, tile) + "to " + neighborPos.ToString() + " neighbor";
            OnProgressChanged(message);
        }

        /// <summary>
        /// The registration goes into both the shared TileRegistrations, replacing any earlier one
        /// for the pair, and the returned per-tile value; if the neighbor image is null, nothing is
        /// stored and null is returned.
        /// </summary>
        private TileRegistration GetNeighborAndRegister(Tile tile, RawImage tileImage, AdjacentPosition neighborPos)
        {
            TileRegistration registration = null;
            Tile neighborTile = TileSet.GetNeighbor(tile, neighborPos);

            using (Reference<RawImage> referenceNeighborImage = TileImageProvider.GetImage(neighborTile))
            {
                if (referenceNeighborImage != null)
                {
                    RawImage neighborImage = referenceNeighborImage.Resource;
                    registration = RegisterToNeighbor(tileImage, neighborImage, neighborPos, tile, neighborTile);
                    TileRegistrations.Replace(registration);
                }
            }

            return registration;
        }

        /// <summary>
        /// Virtual, so subclasses can change per-tile validation; the base runs it only when a
        /// validator is set.
        /// </summary>
        protected virtual void CheckValidityOfTileRegistrations(Tile tile, NeighborRegistrationCollection registrations)
        {
            if (RegistrationValidator != null)
            {
                AssignDataToHelper(RegistrationValidator);
                RegistrationValidator.Validate(tile, registrations);
            }
        }

        // after processing all registrations pairs, can do last global modification: like bundling to global model
        protected virtual void CheckValidityOfAllRegistrations()
        {
            if (RegistrationValidator != null)
            {
                AssignDataToHelper(RegistrationValidator);
                RegistrationValidator.ValidateAll();
            }
        }

        /// <summary>
        /// Copies the references just before each use, so a tile set or collection replaced since
        /// the last call is still picked up.
        /// </summary>
        private void AssignDataToHelper(ITileSetWorker helper)
        {
            helper.TileSet = TileSet;
            helper.TileRegistrations = TileRegistrations;
        }

        #endregion

        #region Precondition checkers

        private void ThrowIfNoImageProvider()
        {
            if (TileImageProvider == null)
            {
                throw new InvalidOperationException("No tile image provider has been assigned.");
            }
        }

        private void ThrowIfTryingToRegisterNullTile(Tile tile, string paramName)
        {
            if (tile == null)
            {
                throw new ArgumentNullException(paramName, "Cannot register a null-tile");
            }
        }

        /// <summary>
        /// Throws on the first missing position, so later positions are not checked.
        /// </summary>
        private void ThrowIfNeighborsDoNotExist(Tile tile, System.Collections.Generic.IEnumerable<AdjacentPosition> neighborsToRegisterTo)
        {
            foreach (var spec in neighborsToRegisterTo)
            {
                if (!TileSet.HasNeighbor(tile, spec))
                {
                    throw new ArgumentException(string.Format("The specified tile has no neighbor at {0}", spec));
                }
            }
        }

        #endregion
    }
}
