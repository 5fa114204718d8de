/*
 * Holds one candidate position for a tile: the point, a score, a validity flag and the adjacent
 * direction it was estimated from.
 */
using Rendario.Stitching.Types;
using System.Drawing;

namespace Rendario.Stitching.Algorithms.Positioning
{
    internal class EstimatedPosition
    {
        public AdjacentPosition EstimatedFromTile { get; set; }

        public PointF Position { get; set; }

        public double Score { get; set; }

        public bool IsValid { get; set; }

        /// <summary>
        /// The default is an invalid candidate with no source direction, an empty point and a score
        /// of 0.
        /// </summary>
        public EstimatedPosition()
            : this(AdjacentPosition.None, PointF.Empty, 0, false)
        {
        }

        public EstimatedPosition(AdjacentPosition estimatedFromTile, PointF position, double score, bool isValid)
        {
            this.EstimatedFromTile = estimatedFromTile;
            this.Position = position;
            this.Score = score;
            this.IsValid = isValid;
        }

        /// <summary>
        /// Copies each value; PointF is a struct, so the copy's position is independent of the
        /// source's.
        /// </summary>
        public EstimatedPosition(EstimatedPosition cloneFrom)
        {
            this.EstimatedFromTile = cloneFrom.EstimatedFromTile;
            this.Position = cloneFrom.Position;
            this.Score = cloneFrom.Score;
            this.IsValid = cloneFrom.IsValid;
        }
    }
}
