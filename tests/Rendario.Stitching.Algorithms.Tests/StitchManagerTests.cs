using System;
using System.Drawing;
using System.Linq;
using Rendario.Imaging;
using Rendario.Stitching.Types;
using Xunit;

namespace Rendario.Stitching.Algorithms.Tests
{
    public class StitchManagerTests
    {
        private static readonly Size TileSize = new Size(64, 64);

        private static readonly Point[,] Offsets =
        {
            { new Point(0, 0), new Point(2, -1), new Point(-2, 1) },
            { new Point(1, 2), new Point(-1, -2), new Point(3, 0) },
        };

        private static StitchManager CreateManager(RawImage source, out Point[,] cutAt)
        {
            TileSet tileSet = TestImages.CutTileSet(source, 2, 3, TileSize, 0.25, Offsets, out cutAt);
            StitchManager manager = Wiring.ManagerFactory().Create();
            manager.TileSet = tileSet;
            manager.Registration = Wiring.AlignerFactory().Create(tileSet, new TileImageFactory());
            manager.Optimizer = Wiring.PositionCalculatorFactory().Create();
            manager.Stitching = Wiring.BlenderFactory().Create(null);
            return manager;
        }

        private static void AssertPositionsMatchCutPlaces(TileSet tileSet, Point[,] cutAt)
        {
            foreach (Tile tile in tileSet.Tiles)
            {
                PointF expected = new PointF(cutAt[tile.Row, tile.Column].X - cutAt[0, 0].X, cutAt[tile.Row, tile.Column].Y - cutAt[0, 0].Y);
                Assert.True(PointF.Subtract(tile.Position, new SizeF(expected)) is var d && Math.Abs(d.X) < 1 && Math.Abs(d.Y) < 1,
                    $"{tile} at {tile.Position}, cut at {expected}");
                Assert.True(tile.PositioningDetails.IsValidPosition, $"{tile} position invalid");
            }
        }

        [Fact]
        public void AlignTiles_registers_neighbours_and_places_tiles_where_they_were_cut()
        {
            using RawImage source = TestImages.Texture(300, 220);
            StitchManager manager = CreateManager(source, out Point[,] cutAt);

            TileSetWorkerResults results = manager.AlignTiles();

            Assert.Equal(TileSetWorkerResults.OperationResult.Success, results.ExecutionResult);
            Assert.Equal(StitchManagerState.Idle, manager.State);
            Assert.Equal("Tile alignment successful.", manager.StatusMessage);
            Assert.Equal(7, manager.TileRegistrations.Count);
            foreach (TileRegistration registration in manager.TileRegistrations)
            {
                Point tile = cutAt[registration.Tile.Row, registration.Tile.Column];
                Point reference = cutAt[registration.ReferenceTile.Row, registration.ReferenceTile.Column];
                Assert.True(registration.IsValid, registration.ToString());
                Assert.Equal(new PointF(tile.X - reference.X, tile.Y - reference.Y), registration.RelativePosition);
            }
            AssertPositionsMatchCutPlaces(manager.TileSet, cutAt);
        }
    }
}
