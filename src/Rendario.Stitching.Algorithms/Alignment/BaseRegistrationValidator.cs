/*
 * Checks tile registrations against a subclass-defined rule and marks each one as valid or
 * invalid. Validate handles one tile with a neighbour-registration collection supplied by the
 * caller. ValidateAll walks the whole tile set row by row and pulls each tile's top, left and
 * top-left registrations from the shared TileRegistrations collection. Both paths do nothing when
 * Enabled is false. Otherwise both end in CheckForRegistrationIssues, which filters the
 * registrations, asks IsRegistrationValid for a verdict, and writes that verdict back only when
 * CanValidate or CanInvalidate allows that direction.
 */
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;
using System.ComponentModel;

namespace Rendario.Stitching.Algorithms.Alignment
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public abstract class BaseRegistrationValidator : TileSetWorker, ITileRegistrationValidator
    {
        private readonly ILogger logger;

        /// <summary>
        /// Defaults are: enabled, manual registrations skipped, and every registration considered
        /// whatever its current flag. CanValidate and CanInvalidate stay false, so nothing is
        /// written back until a caller or subclass sets one of them.
        /// </summary>
        protected BaseRegistrationValidator(TileSet tileSet, TileRegistrationCollection tileRegistrations, ILogger<BaseRegistrationValidator> logger) : base(tileSet, logger)
        {
            this.logger = logger;
            TileRegistrations = tileRegistrations;
            Enabled = true;
            ExcludeManualRegistrations = true;
            AnalysesFilter = TileRegistrationFilter.AllRegistrations;
        }

        public bool Enabled { get; set; }

        public virtual void Validate(Tile tileToAnalyze, NeighborRegistrationCollection registrations)
        {
            if (!Enabled)
            {
                return;
            }

            logger.LogTrace("Validate, {tileToAnalyze}, {registrations}", tileToAnalyze, registrations);

            ThrowIfNoTileRegistrations();
            ProcessSingleTile(tileToAnalyze, registrations);
        }

        public virtual TileSetWorkerResults ValidateAll()
        {
            if (!Enabled)
            {
                // A disabled validator reports success with a count of 0 and never touches the
                // tile set.
                return new TileSetWorkerResults(TileSetWorkerResults.OperationResult.Success, 0);
            }

            logger.LogTrace("ValidateAll");

            ThrowIfNoTileRegistrations();
            return ProcessTileSet();
        }

        public bool ExcludeManualRegistrations { get; set; }

        public TileRegistrationFilter AnalysesFilter { get; set; }

        public bool CanValidate { get; set; }

        public bool CanInvalidate { get; set; }

        public override bool SupportsSparseSets => true;

        public override bool SupportsNonUniformTileSizes => false;

        protected override void ProcessSingleTileCheckPreconditions(Tile tile, params object[] parameters)
        {
            ThrowIfNoTileRegistrations();
            base.ProcessSingleTileCheckPreconditions(tile, parameters);
        }
        protected override TileSetIterator ProcessTileSetGetIterator(params object[] parameters)
        {
            return TileSet.Tiles.GetRowByRowIterator();
        }

        protected override void ProcessSingleTileExecute(Tile tile, params object[] parameters)
        {
            // The neighbour collection that Validate supplies is expected as the first parameter.
            // With no parameters, the tile is left untouched.
            if (parameters != null && parameters.Length > 0)
            {
                NeighborRegistrationCollection registrations = parameters[0] as NeighborRegistrationCollection;
                CheckForRegistrationIssues(tile, registrations);
            }
        }

        protected override void ProcessTileSetCheckPreconditions(params object[] parameters)
        {
            ThrowIfNoTileRegistrations();
            base.ProcessTileSetCheckPreconditions(parameters);
        }

        protected override bool ProcessTileSetIterationStep(Tile tile, params object[] parameters)
        {
            // Only the top, left and top-left links are fetched. Because every tile is visited,
            // each such pair of neighbours is then reached once, from the later tile, and not
            // again from the neighbour's side.
            AdjacentPosition[] filter = new AdjacentPosition[] { AdjacentPosition.Top, AdjacentPosition.Left, AdjacentPosition.TopLeft };
            NeighborRegistrationCollection registrations = TileRegistrations.GetRegistrationsToNeighbors(tile.TileKey, filter);
            CheckForRegistrationIssues(tile, registrations);
            return true;
        }

        /// <summary>
        /// Returns true in every case. ShouldEvaluateTile is the hook a subclass can use to skip
        /// whole tiles.
        /// </summary>
        protected virtual bool CheckForRegistrationIssues(Tile tile, NeighborRegistrationCollection registrations)
        {
            if (ShouldEvaluateTile(tile))
            {
                foreach (TileRegistration registration in registrations.Values)
                {
                    ValidateRegistration(registration);
                }
            }
            return true;
        }

        /// <summary>
        /// Three gates run in order: the filter decides whether the registration is looked at, the
        /// subclass rule gives the verdict, and the permission switches decide whether that verdict
        /// is stored.
        /// </summary>
        private void ValidateRegistration(TileRegistration registration)
        {
            if (ShouldEvaluateRegistration(registration))
            {
                bool isValid = IsRegistrationValid(registration);
                if (ShouldUpdateRegistration(registration, isValid))
                {
                    UpdateRegistration(registration, isValid);
                }
            }
        }

        protected virtual void UpdateRegistration(TileRegistration registration, bool isValid)
        {
            registration.IsValid = isValid;
            // Appends instead of replacing, so successive validators build up a trail in which
            // each adds its own "Validated by …; " or "Invalidated by …; " entry.
            registration.ValidationMessage += $"{(isValid ? "Validated" : "Invalidated")} by {DisplayName}; ";
        }

        protected virtual bool ShouldEvaluateTile(Tile tile)
        {
            return true;
        }
        protected virtual bool ShouldEvaluateRegistration(TileRegistration registration)
        {
            // Manual registrations are dropped first, before any filter applies, whenever
            // ExcludeManualRegistrations is set.
            if (ExcludeManualRegistrations && registration.RegistrationMethod == TileRegistrationMethod.ManualRegistration)
            {
                return false;
            }
            // Example: with AnalysesFilter set to ValidRegistrationsOnly, a registration already
            // flagged invalid returns false here and is not re-evaluated, so this validator cannot
            // reverse an earlier invalidation.
            if (AnalysesFilter == TileRegistrationFilter.ValidRegistrationsOnly && !registration.IsValid)
            {
                return false;
            }
            if (AnalysesFilter == TileRegistrationFilter.InvalidRegistrationsOnly && registration.IsValid)
            {
                return false;
            }
            return true;
        }

        protected virtual bool ShouldUpdateRegistration(TileRegistration registration, bool isValid)
        {
            // Lets a validator act in one direction only. For example, with only CanInvalidate
            // set, a passing registration keeps its current flag and message, and only failures
            // are written.
            if (CanValidate == true && isValid)
            {
                return true;
            }
            if (CanInvalidate && !isValid)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The subclass's test for a single registration. Its result is applied only if
        /// ShouldUpdateRegistration agrees.
        /// </summary>
        protected abstract bool IsRegistrationValid(TileRegistration registration);
    }
}
