/*
 * End-to-end tests of the stitch manager on a 2 by 3 tile set cut from a synthetic texture at
 * known places. CreateManager wires a tile set, aligner, position calculator and blender into the
 * manager and returns where each tile was cut. The tests run alignment, stitching, revalidation,
 * optimization and single-tile alignment, then compare registrations and positions with those cut
 * places. Others check the manager's state and status message after success, error and abort. The
 * aborts are raised from a ProgressChanged handler while a chosen stage runs.
 */
using System;
using System.Drawing;
using System.Linq;
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.Alignment;
using Rendario.Stitching.Types;
using Xunit;

namespace Rendario.Stitching.Algorithms.Tests
{
    public class StitchManagerTests
    {
        /// <summary>
        /// Tiles are 64 pixels square, so a 25 % overlap is 16 pixels.
        /// </summary>
        private static readonly Size TileSize = new Size(64, 64);

        private static StitchManager CreateManager(RawImage source, out Point[,] cutAt)
        {
            // Cuts a 2 by 3 grid of 64-pixel tiles with 25 % overlap from source, displaced by
            // TestImages.Offsets, and reports each tile's cut corner in cutAt[row, column].
            TileSet tileSet = TestImages.CutTileSet(source, 2, 3, TileSize, 0.25, TestImages.Offsets, out cutAt);
            StitchManager manager = Wiring.ManagerFactory().Create();
            manager.TileSet = tileSet;
            // The aligner is built for the same tile set and given a tile image factory, and each
            // other stage comes from its own factory.
            manager.Registration = Wiring.AlignerFactory().Create(tileSet, new TileImageFactory());
            manager.Optimizer = Wiring.PositionCalculatorFactory().Create();
            manager.Stitching = Wiring.BlenderFactory().Create(null);
            return manager;
        }

        private static void AssertPositionsMatchCutPlaces(TileSet tileSet, Point[,] cutAt)
        {
            foreach (Tile tile in tileSet.Tiles)
            {
                // The expected position is the cut corner relative to tile [0,0], since positions
                // are measured from the first tile.
                PointF expected = new PointF(cutAt[tile.Row, tile.Column].X - cutAt[0, 0].X, cutAt[tile.Row, tile.Column].Y - cutAt[0, 0].Y);
                // Calculated positions may be fractional, so each axis only has to be within one
                // pixel.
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
            // A 2 by 3 grid has 4 horizontal and 3 vertical neighbour pairs, so 7 registrations.
            Assert.Equal(7, manager.TileRegistrations.Count);
            foreach (TileRegistration registration in manager.TileRegistrations)
            {
                Point tile = cutAt[registration.Tile.Row, registration.Tile.Column];
                Point reference = cutAt[registration.ReferenceTile.Row, registration.ReferenceTile.Column];
                Assert.True(registration.IsValid, registration.ToString());
                // Each relative position must equal the tile's cut corner minus its reference
                // tile's cut corner, exactly.
                Assert.Equal(new PointF(tile.X - reference.X, tile.Y - reference.Y), registration.RelativePosition);
            }
            AssertPositionsMatchCutPlaces(manager.TileSet, cutAt);
        }

        [Fact]
        public void AlignTiles_then_StitchTiles_rebuild_the_source_where_the_tiles_cover_it()
        {
            using RawImage source = TestImages.Texture(300, 220);
            StitchManager manager = CreateManager(source, out Point[,] cutAt);

            manager.AlignTiles();
            TileSetWorkerResults results = manager.StitchTiles();

            Assert.Equal(TileSetWorkerResults.OperationResult.Success, results.ExecutionResult);
            // tiles lie at (0,0) (50,-1) (94,1) / (1,50) (47,46) (99,48): cropped to the area every edge tile covers
            Rectangle cropped = Rectangle.FromLTRB(1, 1, 94 + 64, 46 + 64);
            Assert.Equal(cropped.Size, new Size(manager.Montage.Width, manager.Montage.Height));
            BlendingTests.AssertShowsSource(source, manager.Montage, new Rectangle(Point.Empty, cropped.Size), new Point(-cropped.X, -cropped.Y), cutAt[0, 0]);
        }

        [Fact]
        public void AlignTiles_refuses_a_missing_tile_set_and_reports_an_aligner_error()
        {
            // A manager with no tile set refuses to align.
            Assert.Throws<InvalidOperationException>(() => Wiring.ManagerFactory().Create().AlignTiles());

            using RawImage source = TestImages.Texture(300, 220);
            StitchManager manager = CreateManager(source, out _);
            ((BaseRowByRowAligner)manager.Registration).TileImageProvider = null;

            // With the aligner's tile image provider removed, alignment ends in Error and the
            // manager reports the aligner's message.
            TileSetWorkerResults results = manager.AlignTiles();

            Assert.Equal(TileSetWorkerResults.OperationResult.Error, results.ExecutionResult);
            Assert.Equal(StitchManagerState.Error, manager.State);
            Assert.Equal("No tile image provider has been assigned.", manager.StatusMessage);
        }

        [Fact]
        public void Abort_is_refused_while_idle_and_stops_a_running_alignment()
        {
            using RawImage source = TestImages.Texture(300, 220);
            StitchManager manager = CreateManager(source, out _);
            // Abort is refused while the manager is idle.
            Assert.Throws<InvalidOperationException>(() => manager.Abort());
            // The handler aborts on the first progress report during registration. The Aborted
            // check keeps it from calling Abort again on later reports.
            manager.ProgressChanged += (sender, e) =>
            {
                if (manager.State == StitchManagerState.Registering && !manager.Aborted)
                    manager.Abort();
            };

            manager.AlignTiles();

            Assert.True(manager.Aborted);
            Assert.Equal("Tile alignment aborted.", manager.StatusMessage);
            // Registration stopped early, so fewer than all 7 registrations exist.
            Assert.True(manager.TileRegistrations.Count < 7);
        }

        [Fact]
        public void AlignTiles_reports_a_position_calculation_aborted_after_a_successful_registration()
        {
            using RawImage source = TestImages.Texture(300, 220);
            StitchManager manager = CreateManager(source, out _);
            // Here the abort waits for the optimizing stage, so registration completes and the
            // result still reports Aborted.
            manager.ProgressChanged += (sender, e) =>
            {
                if (manager.State == StitchManagerState.Optimizing && !manager.Aborted)
                    manager.Abort();
            };

            TileSetWorkerResults results = manager.AlignTiles();

            Assert.True(manager.Aborted);
            Assert.Equal(TileSetWorkerResults.OperationResult.Aborted, results.ExecutionResult);
            Assert.Equal("Tile alignment aborted.", manager.StatusMessage);
        }

        [Fact]
        public void ReValidateRegistrations_invalidates_a_registration_moved_beyond_the_overlap()
        {
            using RawImage source = TestImages.Texture(300, 220);
            StitchManager manager = CreateManager(source, out _);
            manager.AlignTiles();
            TileRegistration weak = manager.TileRegistrations.First();
            // Moving the registration 20 pixels sideways exceeds the 16-pixel overlap.
            weak.RelativePosition = new PointF(weak.RelativePosition.X + 20, weak.RelativePosition.Y);

            manager.ReValidateRegistrations();

            Assert.False(weak.IsValid);
            // Only the altered registration becomes invalid, and the other 6 stay valid.
            Assert.Equal(6, manager.TileRegistrations.Count(r => r.IsValid));
            Assert.Equal(StitchManagerState.Idle, manager.State);
            Assert.Equal("Registrations evaluated.", manager.StatusMessage);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OptimizePositions_restores_a_displaced_tile(bool invalidPositionsOnly)
        {
            using RawImage source = TestImages.Texture(300, 220);
            StitchManager manager = CreateManager(source, out Point[,] cutAt);
            manager.AlignTiles();
            Tile displaced = manager.TileSet.Tiles.Last();
            // The last tile is moved to the origin and marked invalid, so both the invalid-only
            // and the full optimization have to place it again.
            displaced.PositioningDetails.SetToCalculated(new PointF(0, 0), false);

            TileSetWorkerResults results = manager.OptimizePositions(invalidPositionsOnly);

            Assert.Equal(TileSetWorkerResults.OperationResult.Success, results.ExecutionResult);
            Assert.Equal(StitchManagerState.Idle, manager.State);
            AssertPositionsMatchCutPlaces(manager.TileSet, cutAt);
        }

        [Fact]
        public void AlignSingleTile_registers_one_tile_again_and_places_it()
        {
            using RawImage source = TestImages.Texture(300, 220);
            StitchManager manager = CreateManager(source, out Point[,] cutAt);
            manager.AlignTiles();
            Tile tile = manager.TileSet.Tiles.First(t => t.Row == 1 && t.Column == 1);
            // Tile [1,1]'s registration to its top neighbour is corrupted and its position
            // invalidated before it is aligned again.
            Assert.True(manager.TileRegistrations.TryGetRegistration(AdjacentPosition.Top, tile.TileKey, out TileRegistration top));
            top.RelativePosition = new PointF(30, 30);
            tile.PositioningDetails.SetToCalculated(new PointF(0, 0), false);

            manager.AlignSingleTile(tile, AdjacentPosition.Top, AdjacentPosition.Left);

            // Aligning again replaces the registrations of [1,1] rather than adding to them, so
            // the count stays 7. The top registration again equals the difference between the cut
            // corners of [1,1] and [0,1].
            Assert.Equal(7, manager.TileRegistrations.Count);
            Assert.True(manager.TileRegistrations.TryGetRegistration(AdjacentPosition.Top, tile.TileKey, out top));
            Assert.Equal(new PointF(cutAt[1, 1].X - cutAt[0, 1].X, cutAt[1, 1].Y - cutAt[0, 1].Y), top.RelativePosition);
            Assert.Equal("Tile alignment successful.", manager.StatusMessage);
            AssertPositionsMatchCutPlaces(manager.TileSet, cutAt);
        }
    }
}
