/*
 * Keeps one position estimate per adjacent side of a tile and merges them into a single
 * score-weighted average position. Only estimates that are valid and score above
 * WeightedPositionMinimumScore are counted. CanCalculateWeightedPositions checks ahead whether
 * CalcWeightedPosition would succeed rather than throw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Positioning
{
	internal class EstimatedPositionCollection : Dictionary<AdjacentPosition, EstimatedPosition>
	{
		/// <summary>
		/// Scores at or below this threshold are skipped by both CanCalculateWeightedPositions and
		/// CalcWeightedPosition.
		/// </summary>
		public double WeightedPositionMinimumScore = .0001;

		public void Add(EstimatedPosition positionEstimation)
		{
			// Keys the estimate by the side it came from, so a second estimate from the same side
			// throws, as Dictionary.Add does.
			Add(positionEstimation.EstimatedFromTile, positionEstimation);
		}

		public void Add(AdjacentPosition estimatedFromTile, PointF position, double score, bool isValid)
		{
			var estimatedPosition = new EstimatedPosition(estimatedFromTile, position, score, isValid);
			Add(estimatedFromTile, estimatedPosition);
		}

		public int CountValid
		{
			get { return this.Where(item => item.Value.IsValid).Count(); }
		}

		public bool HasAnyValid
		{
			get { return this.Values.Any(estPos => estPos.IsValid); }
		}

		public PointF CalcWeightedPosition()
		{
			return CalcWeightedPosition(out _);
		}

		public bool CanCalculateWeightedPositions()
		{
			if (this.Count == 0)
				return false;

			if (!this.HasAnyValid)
				return false;

			// Uses the same filter as the loop in CalcWeightedPosition, so a true result means
			// nUsed will be at least one.
			return this.Values.Where(estimate => estimate.IsValid && estimate.Score > WeightedPositionMinimumScore).Count() > 0;
		}

		public PointF CalcWeightedPosition(out int nUsed)
		{
			if (!HasAnyValid)
				throw new InvalidOperationException("None of the estimated positions is valid");

			nUsed = 0;
			double weightSum = 0;
			double weightedSumX = 0;
			double weightedSumY = 0;
			foreach (var estimation in this.Values)
			{
				if (estimation.IsValid)
				{
					if (estimation.Score > WeightedPositionMinimumScore)
					{
						weightedSumX += estimation.Position.X * estimation.Score;
						weightedSumY += estimation.Position.Y * estimation.Score;
						weightSum += estimation.Score;

						nUsed++;
					}
				}
			}

			if (nUsed == 0)
				throw new InvalidOperationException("None of the estimated positions has a valid score to be able to calculate a weighted sum");

			// Example: estimates at (10,0) with score 1 and (20,0) with score 3 give X = (10 + 60)
			// / 4 = 17.5 and Y = 0.
			var position = new PointF((float)(weightedSumX / weightSum), (float)(weightedSumY / weightSum));
			return position;
		}
	}
}
