using System;
using System.Collections.Generic;
using System.ComponentModel;
using Rendario.Stitching.Algorithms.Alignment.Factories;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment
{
	/// <summary>
	/// Checks tile registrations with three helper validators that always run in a fixed order
	/// (score, conflict, maximum shift). Non-manual registrations start invalid for each check.
	/// </summary>
	public class BorderOverlapAlignerValidator : TileSetWorker, ITileRegistrationValidator
	{
		#region Fields

		private readonly ScoreAutoThresholdValidatorFactory scoreAutoThresholdValidatorFactory;
		private readonly LocalRegistrationConflictValidatorFactory localRegistrationConflictValidatorFactory;
		private readonly ShiftSanityValidatorFactory shiftSanityValidatorFactory;

		#endregion
		
		#region Consts

		public const double DefaultHighScoreThreshold			= 0.75;
		public const double DefaultMaximumShiftAsRatioOfOverlap	= 0.8;

		#endregion

		#region Properties

		/// <summary>
		/// The High Score Threshold is defined as the threshold
		/// tile registration scores need to be above to be invalidated without any other
		/// verification. This validator validates a registration as invalid if
		/// its score is above HighScoreThreshold and there is already a valid registration
		/// going into the same direction.
		/// </summary>
		[Category("Validation")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		public ScoreAutoThresholdValidator ScoreValidator { get; private set; }

		/// <summary>
		/// The Maximum Shift Is only defined as the maximum fraction of the tile that
		/// can be shifted to be a valid tile registration. This is to ensure that tiles
		/// only have minimum overlap due to registrations between them. If the shift is
		/// above this maximum shift, then this validator makes the registration invalid.
		/// </summary>
		[Category("Validation")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		public ShiftSanityValidator MaximumShiftValidator { get; set; }

		/// <summary>
		/// The Registration Conflict Validator ensures that tiles only register
		/// in a consistent way according to the tile's relative positioning.
		/// This is important especially for sparse or broken tile sets to make sure that tile
		/// owning pipelines (i.e. the stage registration correction pipeline for whole WSD images)
		/// can only be stitched to their immediate left or top neighbors. Registrations (primarily
		/// those made by the phase correlation image aligner) can be registered on far-away
		/// neighbors if the Correlation Threshold criterion (Registration confidence) is met.
		/// Always registering on immediate neighbors is a setting that the user can enable.
		/// </summary>
		[Category("Validation")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		public LocalRegistrationConflictValidator RegistrationConflictValidator { get; private set; }

		#endregion

		#region Constructor
		
		/// <summary>
		/// The tile set and registrations start as null here, so they must be assigned through the
		/// worker properties before Validate or ValidateAll is called.
		/// </summary>
		public BorderOverlapAlignerValidator(
			ILogger<BorderOverlapAlignerValidator> logger,
			ScoreAutoThresholdValidatorFactory scoreAutoThresholdValidatorFactory,
			LocalRegistrationConflictValidatorFactory localRegistrationConflictValidatorFactory,
			ShiftSanityValidatorFactory shiftSanityValidatorFactory)
			: this (null, null,
				  scoreAutoThresholdValidatorFactory,
				  localRegistrationConflictValidatorFactory,
				  shiftSanityValidatorFactory,
				  logger)
		{
		}

		public BorderOverlapAlignerValidator(
			TileSet tileSet,
			TileRegistrationCollection registrations,
			ScoreAutoThresholdValidatorFactory scoreAutoThresholdValidatorFactory,
			LocalRegistrationConflictValidatorFactory localRegistrationConflictValidatorFactory,
			ShiftSanityValidatorFactory shiftSanityValidatorFactory,
			ILogger<BorderOverlapAlignerValidator> logger)
						: base(tileSet, logger)
		{
			this.scoreAutoThresholdValidatorFactory = scoreAutoThresholdValidatorFactory;
			this.localRegistrationConflictValidatorFactory = localRegistrationConflictValidatorFactory;
			this.shiftSanityValidatorFactory = shiftSanityValidatorFactory;

			TileRegistrations = registrations;

			// The factory fields above must be set before this call, because the helpers are built
			// from them.
			CreateRegistrationCheckers();

			Enabled = true;
		}

		private void CreateRegistrationCheckers()
		{
			// Both arguments receive the same default of 0.75.
			ScoreValidator = scoreAutoThresholdValidatorFactory.Create(DefaultHighScoreThreshold, DefaultHighScoreThreshold);
			RegistrationConflictValidator = localRegistrationConflictValidatorFactory.Create( );
			MaximumShiftValidator = shiftSanityValidatorFactory.Create(DefaultMaximumShiftAsRatioOfOverlap);
		}

		#endregion

		#region ITileRegistrationValidator Members

		public bool Enabled { get; set; }

		#region Ongoing Tile Acquisition Validation

		public void Validate(Tile tile, NeighborRegistrationCollection registrations)
		{
			if (!Enabled)
				return;

			ThrowIfNoTileRegistrations();

			RunStateSafeTileOperation(() => CheckValidityOfTileRegistrations(tile, registrations));
		}

		#endregion


		#region Batch Validation
		public TileSetWorkerResults ValidateAll()
		{
			TileSetWorkerResults results = new TileSetWorkerResults();

			// When disabled, the results are returned untouched: no exception, no processed tile
			// count and a default execution result.
			if (Enabled)
			{
				ThrowIfNoTileRegistrations();

				// Failures during the run are stored in the results rather than rethrown. The
				// missing-registration check above sits outside this try, so its exception still
				// propagates.
				try
				{
					RunStateSafeTileOperation(CheckValidityOfAllRegistrations);

					results.ExecutionResult = TileSetWorkerResults.OperationResult.Success;
					results.NumberOfProcessedTiles = TileSet.Count;
				}
				catch (Exception e)
				{
					results.Exception = e;
					results.ExecutionResult = TileSetWorkerResults.OperationResult.Error;
				}
			}

			return results;
		}

		#endregion

		#endregion

		#region ITileSetWorker overrides

		public override bool SupportsSparseSets
		{
			get
			{
				return true;
			}
		}

		public override bool SupportsNonUniformTileSizes
		{
			get
			{
				return false;
			}
		}

		protected override void ResetInternals()
		{
			ScoreValidator.Reset();
		}

		protected override void ProcessSingleTileExecute(Tile tile, params object[] parameters)
		{
			// With no parameters the tile is skipped. Otherwise the first parameter is expected to
			// be a NeighborRegistrationCollection.
			if (parameters != null && parameters.Length > 0)
			{
				CheckValidityOfTileRegistrations(tile, parameters[0] as NeighborRegistrationCollection);
			}
		}

		protected override TileSetIterator ProcessTileSetGetIterator(params object[] parameters)
		{
			// Rows are visited in order, which pairs with the Top/Left/TopLeft filter below.
			return TileSet.Tiles.GetRowByRowIterator();
		}

		protected override bool ProcessTileSetIterationStep(Tile tile, params object[] parameters)
		{
			// Only neighbours above and to the left are checked. In row-by-row order these are the
			// tiles already visited.
			AdjacentPosition[] filter = new AdjacentPosition[] { AdjacentPosition.Top, AdjacentPosition.Left, AdjacentPosition.TopLeft };
			CheckValidityOfTileRegistrations(tile, TileRegistrations.GetRegistrationsToNeighbors(tile.TileKey, filter));
			return true;
		}

		#endregion

		#region Registration Invalidation Routines

		/// <summary>
		/// Manual registrations keep their validity and message. Every other registration becomes
		/// invalid here, so it ends up valid only if a later validator marks it so.
		/// </summary>
		private void ResetRegistrationValidity(IEnumerable < TileRegistration > registrations)
		{
			foreach (TileRegistration registrationPair in registrations)
			{
				if (registrationPair.RegistrationMethod != TileRegistrationMethod.ManualRegistration)
				{
					registrationPair.IsValid = false;
					registrationPair.ValidationMessage = string.Empty;
				}
			}
		}

		/// <summary>
		/// The order matters. Helpers get the current data first, validity is reset before any
		/// check, and the loop re-evaluation runs last so it can act on the shift results.
		/// </summary>
		private void CheckValidityOfTileRegistrations(Tile tile, NeighborRegistrationCollection registrations)
		{
			AssignDataToHelper(ScoreValidator);
			AssignDataToHelper(MaximumShiftValidator);
			AssignDataToHelper(RegistrationConflictValidator);

			ResetRegistrationValidity(registrations.Values);

			ScoreValidator.Validate(tile, registrations);
			RegistrationConflictValidator.Validate(tile, registrations);
			MaximumShiftValidator.Validate(tile, registrations);

			ReevaluateMaxShiftOfLocalLoopRegistrations(tile);
		}

		private void ReevaluateMaxShiftOfLocalLoopRegistrations(Tile tile)
		{
			/// The Local loop registrations can incorrectly be invalidated because there is only movement
			/// along 2 dimensions, so it could appear that these tiles are shifted far apart.
			/// Even though they indeed are far apart in 1 direction
			/// However, along the other 2 directions they may be very close together or even perfectly overlapping.
			/// Therefore, if the left and top registrations are incorrectly invalidated,
			/// then the Local Loop registration which maintains a connection between those same tiles,
			/// may make the same correct registration because their relative positions have not really changed much.
			/// Therefore, use the Loop registration to help restore the validity of the Left and Top registrations,
			/// in order to restore the registration and stitching of these 3 same tiles to their solved position.

			Tile tLeft = TileSet.TryGetNeighbor( tile, AdjacentPosition.LocalLoop );

			// Without a local-loop neighbour nothing is re-checked.
			if ( tLeft != null )
			{
				// Only the loop neighbour's Left and Top registrations that actually exist are
				// collected. A missing one is simply skipped.
				NeighborRegistrationCollection leftRegistrations = new NeighborRegistrationCollection(tLeft.TileKey);

				AddRegistrationIfExisting(tLeft, leftRegistrations, AdjacentPosition.Left);
				AddRegistrationIfExisting(tLeft, leftRegistrations, AdjacentPosition.Top);

				// Only the shift check is repeated here. Score and conflict results for these
				// registrations are left as they are.
				MaximumShiftValidator.Validate(tLeft, leftRegistrations);
			}
		}

		private void AddRegistrationIfExisting(Tile topLeftNeighbor, NeighborRegistrationCollection loopRegistrations, AdjacentPosition direction)
		{
			TileRegistration registration;

			if ( TileRegistrations.TryGetRegistration(direction, topLeftNeighbor.TileKey, out registration) )
			{
				loopRegistrations.Add(direction, registration);
			}
		}

		/// <summary>
		/// Batch counterpart of the single-tile check, with the same
		/// reset-then-score-conflict-shift order. Progress is reported at 0, 30, 70 and 100.
		/// </summary>
		private void CheckValidityOfAllRegistrations()
		{
			OnProgressChanged(0, "Analyzing registrations...");

			AssignDataToHelper(MaximumShiftValidator);
			AssignDataToHelper(ScoreValidator);
			AssignDataToHelper(RegistrationConflictValidator);

			// Validity is reset over every registration in the set, not only one tile's
			// neighbours.
			ResetRegistrationValidity(TileRegistrations);

			ScoreValidator.ValidateAll();
			OnProgressChanged(30);
			RegistrationConflictValidator.ValidateAll();
			OnProgressChanged(70);
			MaximumShiftValidator.ValidateAll();

			OnProgressChanged(100, "Registrations analyzed.");
		}

		/// <summary>
		/// This runs before every check so the helpers always work on this worker's current tile
		/// set and registrations, even if either was replaced.
		/// </summary>
		private void AssignDataToHelper(ITileSetWorker helper)
		{
			helper.TileSet = TileSet;
			helper.TileRegistrations = TileRegistrations;
		}
		#endregion
	}
}
