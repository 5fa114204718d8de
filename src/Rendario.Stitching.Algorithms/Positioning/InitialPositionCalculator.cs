/*
 * Places every tile at its theoretical grid position, computed from its row, column, the tile size
 * and the set's X and Y overlap, without using registrations. The base class is handed a new
 * registration collection. A full run, a single-tile call and a recalculation of invalid tiles all
 * reset the tile: valid, unpinned, method Undefined. UpdateInitialPositionsOnly runs the same full
 * sweep but only overwrites UnalignedPosition.
 */
using System.Drawing;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Positioning
{
	public class InitialPositionCalculator : BasePositionCalculator
	{
		/// <summary>
		/// Read by CalculateAllPositionsIterationStep; it is true only while
		/// UpdateInitialPositionsOnly is running.
		/// </summary>
		private bool updateOnly;

		public InitialPositionCalculator(ILogger<InitialPositionCalculator> logger)
			: this(null, logger)
		{
		}

		public InitialPositionCalculator(TileSet tileSet, ILogger<InitialPositionCalculator> logger)
			: base(tileSet, new TileRegistrationCollection(), logger)
		{
		}

		public void UpdateInitialPositionsOnly()
		{
			try
			{
				updateOnly = true;
				this.CalculateAllPositions();
			}
			finally
			{
				// Reset in finally so that, even if the sweep throws, later full runs go back to
				// resetting validity and pinning.
				updateOnly = false;
			}
		}

		public override string DisplayName
		{
			get { return "Initial Position Calculator"; }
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
			PointF tilePosition = TileMath.CalcTilePosition(tile.Row, tile.Column, TileSet.TileSize, TileSet.OverlapX, TileSet.OverlapY);
			this.SetToUnalignedPosition(tile, tilePosition);
		}

		protected override void CalculateAllPositionsIterationStep(Tile tile)
		{
			PointF tilePosition = TileMath.CalcTilePosition(tile.Row, tile.Column, TileSet.TileSize, TileSet.OverlapX, TileSet.OverlapY);

			if (updateOnly)
			{
				// Leaves validity, pinning and positioning method exactly as they were.
				this.UpdatePositionOnly(tile, tilePosition);
				return;
			}

			this.SetToUnalignedPosition(tile, tilePosition);
		}

		protected override void RecalculateInvalidPositionsIterationStep(Tile tile)
		{
			PointF tilePosition = TileMath.CalcTilePosition(tile.Row, tile.Column, TileSet.TileSize, TileSet.OverlapX, TileSet.OverlapY);
			this.SetToUnalignedPosition(tile, tilePosition);
		}

		private void SetToUnalignedPosition(Tile tile, PointF initialPosition)
		{
			tile.PositioningDetails.UnalignedPosition = initialPosition;
			tile.PositioningDetails.IsValidPosition = true;
			tile.PositioningDetails.PositioningMethod = TilePositioningMethod.Undefined;
			// Unpinning here also clears any anchor a previous calculator set, since anchors are
			// recognised by IsPinnedPosition.
			tile.PositioningDetails.IsPinnedPosition = false;
		}

		private void UpdatePositionOnly(Tile tile, PointF initialPosition)
		{
			tile.PositioningDetails.UnalignedPosition = initialPosition;
		}
	}
}
