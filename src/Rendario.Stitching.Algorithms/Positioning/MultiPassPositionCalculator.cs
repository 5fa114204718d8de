/*
 * Computes tile positions from pairwise registrations by sweeping the tile set several times,
 * alternating forward and reversed row-by-row order, so positions can spread out from anchor
 * tiles. Preparation unpins pinned tiles not placed manually and then pins one anchor per sparse
 * island, or one for the whole set, at its unaligned position. On each step an anchor is only
 * checked for usable registrations. Any other tile is estimated from valid registrations to valid
 * neighbours, falls back along a chain chosen by FallbackStrategy, and is flagged for manual
 * correction where needed. TileTracking limits full-run estimates to neighbours already visited,
 * and MultiPassManager drops the remaining passes once the count of invalid tiles stops changing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;
using Rendario.Stitching.Types.TileSetIterators;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Positioning
{
	public class MultiPassPositionCalculator : BasePositionCalculator
	{
		/// <summary>
		/// MultiPassManager reads CurrentPass from this iterator and removes passes from it. It
		/// therefore has to be set before a PassTracker is built.
		/// </summary>
		private MultiPassTileSetIterator MultiPassIterator
		{
			get;
			set;
		}

		/// <summary>
		/// Filled by IdentifySparseIslands only when the set is sparse; it stays null otherwise.
		/// </summary>
		private List<SparseIsland> SparseIslands
		{
			get;
			set;
		}

		/// <summary>
		/// Holds the tiles evaluated so far in the current full run. GetMarkedNeighbors uses it so
		/// that an estimate draws only on neighbours already handled in this run.
		/// </summary>
		private TileTracking TileTracker
		{
			get;
			set;
		}

		/// <summary>
		/// Rebuilt by both prepare methods, so pass state never carries over between runs.
		/// </summary>
		private MultiPassManager PassTracker
		{
			get;
			set;
		}

		public enum ErrorCalculationType
		{
			DeviationFromRegistration,
			DeviationFromInitial,
		}

		#region Tuning

		/// <summary>
		/// Each pass is one complete sweep over the tile set.
		/// </summary>
		private int numberOfPasses = 10;

		[Category("Tuning")]
		public int NumberOfPasses
		{
			get { return this.numberOfPasses; }
			set
			{
				// At least one pass is required, or the multi-pass iterator would have nothing to
				// run.
				if (value < 1)
				{
					throw new ArgumentOutOfRangeException();
				}
				this.numberOfPasses = value;
			}
		}

		[Category("Tuning")]
		public FallbackStrategy FallbackStrategy
		{
			get;
			set;
		}

		/// <summary>
		/// When true (the default), passes after the first only re-evaluate invalid tiles. Passes
		/// may also be cut short once the invalid count stalls.
		/// </summary>
		[Category("Tuning")]
		public bool OnlyRecalcInvalidsOnEachPass { get; set; }

		#endregion

		#region Statistics

		[Category("Statistics")]
		public bool EnableErrorCalculation { get; set; }

		[Category("Statistics")]
		public ErrorCalculationType ErrorCalculationMetric { get; set; }

		#endregion

		public MultiPassPositionCalculator(ILogger<MultiPassPositionCalculator> logger)
			: base(logger)
		{
			InitCalculator();
		}

		public MultiPassPositionCalculator(TileSet tileSet, TileRegistrationCollection registrations, ILogger<MultiPassPositionCalculator> logger)
			: base(tileSet, registrations, logger)
		{
			InitCalculator();
		}

		private void InitCalculator()
		{
			FallbackStrategy = FallbackStrategy.Balanced;
			TileTracker = new TileTracking();
			OnlyRecalcInvalidsOnEachPass = true;
			EnableErrorCalculation = false;
			ErrorCalculationMetric = ErrorCalculationType.DeviationFromInitial;
		}

		public override string DisplayName
		{
			get { return "Multi-pass Position Calculator"; }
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
			var rowByRowIterator = TileSet.Tiles.GetRowByRowIterator();
			var reverseIterator = TileSet.Tiles.GetRowByRowIteratorReversed();

			var iterators = new List<TileSetIterator>();

			// Pass 0 is even, so 4 passes run forward, reversed, forward, reversed.
			for (int i = 0; i < NumberOfPasses; i++)
			{
				if (MultiPassManager.IsOddPass(i))
					iterators.Add(reverseIterator);
				else
					iterators.Add(rowByRowIterator);
			}

			MultiPassIterator = new MultiPassTileSetIterator(TileSet.Tiles, iterators.ToArray());
			return MultiPassIterator;
		}

		protected override void CalculateAllPositionsPrepare()
		{
			// Clears the marks so that the first pass sees no neighbours computed in an earlier
			// run.
			TileTracker.Reset();
			PassTracker = new MultiPassManager(TileSet, MultiPassIterator);
			// Unpinning has to come before anchor selection because anchors are recognised by
			// IsPinnedPosition. Manually pinned tiles stay pinned and are treated as anchors too.
			UnpinAllNonManualTiles();

			if (TileSet.IsSparse)
			{
				IdentifySparseIslands();

				//set the first suitable tile as anchor in all islands as the position for this tile is trusted
				SetAllAnchorTiles();
			}
			else
			{
				//for non sparse tiles just set it to the first available tile
				var firstTile = FindFirstSuitableAnchorTile(TileSet.Tiles);
				SetAsAnchorTile(firstTile);
			}
		}

		protected override void RecalculateInvalidPositionsPrepare()
		{
			// Reuses MultiPassIterator from the last GetTileSetIterator call and leaves
			// TileTracker untouched. The recalculation step uses all neighbours, not marked ones.
			PassTracker = new MultiPassManager(TileSet, MultiPassIterator);
		}

		protected override void CalculateAllPositionsIterationStep(Tile tile)
		{
			// Must run before ManageNumberOfPasses, because it sets the new-pass flag that the
			// pass trimming reads.
			PassTracker.TrackCurrentPass();

			if (OnlyRecalcInvalidsOnEachPass)
			{
				PassTracker.ManageNumberOfPasses();
			}

			NeighborRegistrationCollection registrations;
			// A tile with no registrations is neither changed nor marked, so later tiles in this
			// run never use it as a neighbour.
			if (NeedsEvaluationThisPass(tile) && TryGetNeighborRegistrations(tile, out registrations))
			{
				if (IsMarkedAsAnchorTile(tile))
				{
					AnalyzeAnchorTileSuitability(tile, registrations);
				}
				else
				{
					// On the first forward pass a tile only sees neighbours earlier in row order,
					// such as left and top, because only those are marked yet.
					var neighbors = GetMarkedNeighbors(tile);
					DoCalculatePosition(tile, neighbors, registrations);
				}

				// Marked after its position is set, so later tiles can lean on it.
				TileTracker.Mark(tile);
			}

			if (EnableErrorCalculation)
			{
				// Computed even for tiles skipped this pass, so every tile's error reflects the
				// current positions.
				tile.PositioningDetails.Error = CalculateError(tile);
			}
		}

		private bool NeedsEvaluationThisPass(Tile tile)
		{
			if (PassTracker.IsFirstPass)
				return true;

			// On later passes every tile is re-evaluated when OnlyRecalcInvalidsOnEachPass is
			// false; otherwise only tiles still invalid are.
			return (!OnlyRecalcInvalidsOnEachPass || !tile.PositioningDetails.IsValidPosition);
		}

		private bool TryGetNeighborRegistrations(Tile tile, out NeighborRegistrationCollection registrations)
		{
			registrations = TileRegistrations.GetRegistrationsToNeighbors(tile);

			if (registrations.Count == 0)
			{
				return false;
			}
			return true;
		}

		protected override void RecalculateInvalidPositionsIterationStep(Tile tile)
		{
			PassTracker.TrackCurrentPass();
			// Here passes are always trimmed when the invalid count stalls, whatever
			// OnlyRecalcInvalidsOnEachPass says. There is no pass filter, so every tile with
			// registrations is recomputed on each pass.
			PassTracker.ManageNumberOfPasses();

			NeighborRegistrationCollection registrations;
			if (TryGetNeighborRegistrations(tile, out registrations))
			{
				if (IsMarkedAsAnchorTile(tile))
				{
					AnalyzeAnchorTileSuitability(tile, registrations);
				}
				else
				{
					var neighbors = TileSet.GetAllNeighbors(tile);
					DoCalculatePosition(tile, neighbors, registrations);
				}
			}

			if (EnableErrorCalculation)
			{
				tile.PositioningDetails.Error = CalculateError(tile);
			}
		}

		private NeighborTileCollection GetMarkedNeighbors(Tile tile)
		{
			NeighborTileCollection neighbors = TileSet.GetAllNeighbors(tile);
			NeighborTileCollection markedNeighbors = new NeighborTileCollection(tile);

			foreach (AdjacentPosition position in neighbors.NeighborLocations)
			{
				Tile neighbor = neighbors[position];
				if (TileTracker.IsMarked(neighbor))
				{
					markedNeighbors.Add(position, neighbor);
				}
			}

			return markedNeighbors;
		}

		protected override void CalculateTilePositionSingleOperation(Tile tile)
		{
			NeighborRegistrationCollection registrations;
			// The return value is ignored, so a tile without registrations still takes the path
			// below with an empty collection.
			TryGetNeighborRegistrations(tile, out registrations);

			if (IsAnchorTileForSingleOperation(tile, registrations))
			{
				// Pins the tile at its current unaligned position, which then stays as its
				// calculated position.
				SetAsAnchorTile(tile);
			}

			if (IsMarkedAsAnchorTile(tile))
			{
				AnalyzeAnchorTileSuitability(tile, registrations);
			}
			else
			{
				var neighbors = TileSet.GetAllNeighbors(tile);
				DoCalculatePosition(tile, neighbors, registrations);
			}

			if (EnableErrorCalculation)
			{
				tile.PositioningDetails.Error = CalculateError(tile);
			}
		}

		private void DoCalculatePosition(Tile tile, NeighborTileCollection neighbors, NeighborRegistrationCollection registrations)
		{
			if (!TryBestEstimation(tile, neighbors, registrations))
			{
				SetFallbackPosition(tile, neighbors, registrations);
			}

			AnalyzeIfManualInterventionRequired(tile, neighbors, registrations);
		}

		private static void AnalyzeAnchorTileSuitability(Tile tile, NeighborRegistrationCollection registrations)
		{
			bool bInvalidPosition = registrations.HasOnlyInvalidRegistrations;

			// An anchor keeps its position; only its validity and manual-correction flag follow
			// its registrations.
			tile.PositioningDetails.IsValidPosition = !bInvalidPosition;
			tile.PositioningDetails.RequiresManualCorrection = bInvalidPosition;
		}

		private static void AnalyzeIfManualInterventionRequired(Tile tile, NeighborTileCollection neighbors, NeighborRegistrationCollection registrations)
		{
			var analyzer = new PositionAnalyzer(tile, neighbors, registrations);

			//let's see which neighbors have valid registrations and which ones don't
			bool isBreakingValidityChain = analyzer.IsBreakingValidityChain();
			bool allNeighborRegistrationInvalid = (registrations.CountValid == 0);

			// Overwrites any earlier flag, so a tile that recovers on a later pass loses the flag.
			tile.PositioningDetails.RequiresManualCorrection = isBreakingValidityChain || allNeighborRegistrationInvalid;
		}

		private double CalculateError(Tile tile)
		{
			switch (this.ErrorCalculationMetric)
			{
				case ErrorCalculationType.DeviationFromRegistration:
					return CalculateStrain(tile);

				case ErrorCalculationType.DeviationFromInitial:
					return CalculateErrorFromInitial(tile);

				default:
					throw new NotSupportedException(string.Format("Unknown error metric '{0}'", this.ErrorCalculationMetric));
			}
		}

		/// <summary>
		/// Adds up, for each orthogonal neighbour, how far the actual offset strays from the grid
		/// offset expected from the overlap. Example: actual (105,2) against expected (100,0)
		/// contributes sqrt(25+4) ≈ 5.39. The sum is unweighted, so edge tiles with fewer
		/// neighbours tend to score lower.
		/// </summary>
		private double CalculateErrorFromInitial(Tile tile)
		{
			var neighbors = TileSet.GetNeighbors(tile, AdjacentPositions.OrthogonalPositions);
			double strain = 0;

			foreach (var neighborLocation in neighbors.NeighborLocations)
			{
				var tilePositionDifference = tile.Position.Subtract(neighbors[neighborLocation].Position);
				var expectedDifference = TileMath.CalcRelativePosition(tile.ImageSize, neighborLocation, this.TileSet.OverlapX, TileSet.OverlapY);
				var systemStrain = tilePositionDifference.Subtract(expectedDifference);

				//let's compress all of this info into a singe double
				double systemStrainSingle = Math.Sqrt(systemStrain.X * systemStrain.X + systemStrain.Y * systemStrain.Y);
				strain += systemStrainSingle;
			}

			return strain;
		}

		/// <summary>
		/// Returns the score-weighted mean of how far each actual offset strays from the registered
		/// relative position. Example: deviations 2 (score 1) and 6 (score 3) give (2 + 18) / 4 =
		/// 5. A score sum at or below 0.0001 gives 0 instead of dividing.
		/// </summary>
		private double CalculateStrain(Tile tile)
		{
			var neighbors = TileSet.GetNeighbors(tile, AdjacentPositions.OrthogonalPositions);
			var registrations = TileRegistrations.GetRegistrationsToNeighbors(tile.TileKey, AdjacentPositions.OrthogonalPositions);
			double strain = 0;
			double scoreSum = 0;
			foreach (var registration in registrations.NeighborLocations)
			{
				var tilePositionDifference = tile.Position.Subtract(neighbors[registration].Position);
				var systemStrain = tilePositionDifference.Subtract(registrations[registration].RelativePosition);

				//let's compress all of this info into a singe double
				double systemStrainSingle = Math.Sqrt(systemStrain.X * systemStrain.X + systemStrain.Y * systemStrain.Y);
				strain += systemStrainSingle * registrations[registration].Score;
				scoreSum += registrations[registration].Score;
			}

			if (scoreSum > .0001)
			{
				strain /= scoreSum;
			}
			else
			{
				strain = 0;
			}

			return strain;
		}

		private void UnpinAllNonManualTiles()
		{
			foreach (var tile in TileSet.Tiles)
			{
				// Allow manual anchors to stay.
				if (tile.PositioningDetails.IsPinnedPosition && tile.PositioningDetails.PositioningMethod != TilePositioningMethod.Manual)
				{
					tile.PositioningDetails.IsPinnedPosition = false;
				}
			}
		}

		private void IdentifySparseIslands()
		{
			// Cleared first so that, if the finder throws, no stale islands remain.
			SparseIslands = null;

			var islandFinder = new SparseIslandFinder(TileSet);
			islandFinder.FindIslands();
			SparseIslands = islandFinder.Islands;
		}

		private void SetAllAnchorTiles()
		{
			foreach (var island in SparseIslands)
			{
				var firstTile = FindFirstSuitableAnchorTile(island.Tiles);
				SetAsAnchorTile(firstTile);
			}
		}

		/// <summary>
		/// Keeps FirstTile unless it has only invalid registrations. In that case it takes the
		/// first tile in collection order that has a valid one, and if none does, FirstTile is
		/// still returned.
		/// </summary>
		private Tile FindFirstSuitableAnchorTile(TileCollection tiles)
		{
			Tile anchorTile = tiles.FirstTile;

			if (!IsSuitableAnchor(anchorTile))
			{
				foreach (var tile in tiles)
				{
					if (IsSuitableAnchor(tile))
					{
						anchorTile = tile;
						break;
					}
				}
			}

			return anchorTile;
		}

		private bool IsSuitableAnchor(Tile tile)
		{
			var registrations = TileRegistrations.GetRegistrationsToNeighbors(tile);
			if (registrations.HasOnlyInvalidRegistrations)
			{
				return false;
			}

			return true;
		}

		private void SetAsAnchorTile(Tile tile)
		{
			//let's trust the original calculation 
			PointF position = tile.PositioningDetails.UnalignedPosition;
			// Passes true to SetToCalculated, as the best estimate does; the fallback passes
			// false.
			tile.PositioningDetails.SetToCalculated(position, true);

			tile.PositioningDetails.IsPinnedPosition = true;
			tile.PositioningDetails.IsValidPosition = true;
		}

		private bool IsFirstTileOfAnyIsland(Tile tile)
		{
			foreach (var island in SparseIslands)
			{
				var firstTile = island.Tiles.FirstTile;
				if (tile == firstTile)
				{
					return true;
				}
			}

			return false;
		}

		private bool IsMarkedAsAnchorTile(Tile tile)
		{
			return tile.PositioningDetails.IsPinnedPosition;
		}

		/// <summary>
		/// In a dense set only the set's first tile qualifies. In a sparse set a tile with no left
		/// or top neighbour triggers a fresh island search and must be the first tile of some
		/// island.
		/// </summary>
		private bool IsAnchorTileForSingleOperation(Tile tile, NeighborRegistrationCollection registrations)
		{
			if (TileSet.IsSparse)
			{
				if (CouldBeFirstTileOfIsland(tile))
				{
					// Islands are recomputed on each candidate, so the check follows the set's
					// current layout rather than the last full run.
					IdentifySparseIslands();
					return IsFirstTileOfAnyIsland(tile);
				}

				return false;
			}
			else
			{
				return TileSet.Tiles.FirstTile == tile;
			}
		}

		private bool CouldBeFirstTileOfIsland(Tile tile)
		{
			//if a tile has no neighbors as either left or above then it just might be the first tile in a sparse island
			return !TileSet.HasNeighbor(tile, AdjacentPosition.Left) && !TileSet.HasNeighbor(tile, AdjacentPosition.Top);
		}

		#region Position Calculation

		private bool TryBestEstimation(Tile tile, NeighborTileCollection neighborTiles, NeighborRegistrationCollection neighborRegistrations)
		{
			// Tries the strictest estimate, which uses only valid registrations to neighbours with
			// valid positions.
			var estimator = new PositionEstimator(tile, neighborTiles, neighborRegistrations);
			PointF pointF;
			if (estimator.TryValidRegistrationsToValidNeighbors(out pointF))
			{
				tile.PositioningDetails.SetToCalculated(pointF, true);
				return true;
			}

			return false;
		}

		private void SetFallbackPosition(Tile tile, NeighborTileCollection neighborTiles, NeighborRegistrationCollection neighborRegistrations)
		{
			PointF pointF = GetFallbackPosition(tile, neighborTiles, neighborRegistrations);
			tile.PositioningDetails.SetToCalculated(pointF, false);
		}

		/// <summary>
		/// Walks a fallback chain that depends on the strategy and ends with the tile's unaligned
		/// position. Balanced is FavorLocalAlignment without the step that accepts every
		/// registration within overlap range. FavorTheoreticalAlignment uses only overlap geometry,
		/// and its last try is limited to the left and top neighbours.
		/// </summary>
		private PointF GetFallbackPosition(Tile tile, NeighborTileCollection neighborTiles, NeighborRegistrationCollection neighborRegistrations)
		{
			var estimator = new PositionEstimator(tile, neighborTiles, neighborRegistrations, TileSet.OverlapX, TileSet.OverlapY);

			PointF position;
			switch (this.FallbackStrategy)
			{
				case FallbackStrategy.FavorLocalAlignment:
					if (!estimator.TryValidRegistrationsToAnyNeighbor(out position))
					{
						if (!estimator.TryAllRegistrationsWithinOverlapRange(out position))
						{
							if (!estimator.TryTheoreticalOverlapToValidNeighbors(out position))
							{
								if (!estimator.TryTheoreticalOverlapToSpecificNeighbors(out position, AdjacentPositions.OrthogonalPositions))
								{
									position = tile.PositioningDetails.UnalignedPosition;
								}
							}
						}
					}
					break;

				case FallbackStrategy.FavorTheoreticalAlignment:
					if (!estimator.TryTheoreticalOverlapToValidNeighbors(out position))
					{
						if (!estimator.TryTheoreticalOverlapToSpecificNeighbors(out position, AdjacentPosition.Left, AdjacentPosition.Top))
						{
							position = tile.PositioningDetails.UnalignedPosition;
						}
					}
					break;

				case FallbackStrategy.Balanced:
					if (!estimator.TryValidRegistrationsToAnyNeighbor(out position))
					{
						if (!estimator.TryTheoreticalOverlapToValidNeighbors(out position))
						{
							if (!estimator.TryTheoreticalOverlapToSpecificNeighbors(out position, AdjacentPositions.OrthogonalPositions))
							{
								position = tile.PositioningDetails.UnalignedPosition;
							}
						}
					}
					break;

				default:
					position = tile.PositioningDetails.UnalignedPosition;
					break;
			}

			return position;
		}

		#endregion

		#region TileTracking

		/// <summary>
		/// A tile counts as marked when its key is present; the stored value is always true.
		/// </summary>
		private class TileTracking
		{
			private Dictionary<TileKey, bool> TrackedTiles
			{
				get;
				set;
			}

			public TileTracking()
			{
				TrackedTiles = new Dictionary<TileKey, bool>();
			}

			public void Mark(Tile tile)
			{
				// The key check stops a second Mark from throwing on a duplicate key.
				if (!TrackedTiles.ContainsKey(tile.TileKey))
					TrackedTiles.Add(tile.TileKey, true);
			}

			public void Unmark(Tile tile)
			{
				TrackedTiles.Remove(tile.TileKey);
			}

			public bool IsMarked(Tile tile)
			{
				return TrackedTiles.ContainsKey(tile.TileKey);
			}

			public void Reset()
			{
				TrackedTiles.Clear();
			}

			internal void MarkAll(TileSet tileSet)
			{
				TrackedTiles.Clear();
				foreach (var tile in tileSet.Tiles)
				{
					TrackedTiles.Add(tile.TileKey, true);
				}
			}
		}

		#endregion

		/// <summary>
		/// Spots pass boundaries by comparing the iterator's CurrentPass with the last value seen.
		/// At each boundary after the first it counts invalid tiles.
		/// </summary>
		private class MultiPassManager
		{
			private int thisPassNr;
			private bool isNewPass;

			private int lastInvalids;
			private MultiPassTileSetIterator MultipassIterator
			{
				get;
				set;
			}

			private TileSet TileSet
			{
				get;
				set;
			}

			public MultiPassManager(TileSet tileSet, MultiPassTileSetIterator multipassIterator)
			{
				this.TileSet = tileSet;
				this.MultipassIterator = multipassIterator;
			}

			public void TrackCurrentPass()
			{
				if (this.IsFirstPass)
				{
					thisPassNr = 0;
					// Starts at MaximumCount, so the first boundary only stops early if the
					// invalid count equals that maximum.
					lastInvalids = this.TileSet.MaximumCount;
					isNewPass = false;
				}
				else
				{
					// True only on the first tile visited in a new pass.
					isNewPass = (thisPassNr != this.MultipassIterator.CurrentPass);
					thisPassNr = this.MultipassIterator.CurrentPass;
				}
			}

			public void ManageNumberOfPasses()
			{
				if (IsNewPassButNotFirst)
				{
					// Counted when the next pass starts, so it reflects the state after the
					// previous pass finished.
					int currentInvalid = this.TileSet.Tiles.Where(aTile => { return !aTile.PositioningDetails.IsValidPosition; }).Count();

					if (NoChangeInInvalids(currentInvalid))
					{
						RemoveSubsequentPasses();
					}
					lastInvalids = currentInvalid;
				}
			}

			private bool IsNewPassButNotFirst
			{
				get { return isNewPass; }
			}

			private bool NoChangeInInvalids(int currentInvalids)
			{
				return currentInvalids == lastInvalids;
			}

			private void RemoveSubsequentPasses()
			{
				// Example: 10 passes with the current pass at 3 removes 10 - 3 - 1 = 6 passes (4
				// through 9), making the current pass the last one.
				int removeCount = this.MultipassIterator.NumberOfPasses - this.MultipassIterator.CurrentPass - 1;
				if (removeCount > 0)
				{
					this.MultipassIterator.SinglePassIterators.RemoveRange(this.MultipassIterator.CurrentPass + 1, removeCount);
				}
			}

			public bool IsFirstPass
			{
				get { return this.MultipassIterator.CurrentPass == 0; }
			}

			public static bool IsOddPass(int passNr)
			{
				return (passNr % 2) == 1;
			}
		}
	}
}
