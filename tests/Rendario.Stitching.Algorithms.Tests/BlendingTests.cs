/*
 * Stitches tile sets with known positions through a StitchManager wired with a blender, then reads
 * the montage back. Each pixel is compared with the source the tiles were cut from, or with the
 * uniform values the tiles were filled with. Two helpers build the inputs: one cuts a positioned 2
 * × 3 set from a textured source, the other builds a uniform two-tile pair. The tests vary
 * cropping, canvas size, stitch order, manual positions, imprinting, gradual blending and
 * brightness normalisation. The normalisation tests stitch one tile set several times to check
 * that the tiles stay as they were.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Maps.Common.LargeImage;
using Microsoft.Extensions.Logging.Abstractions;
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.Blending;
using Rendario.Stitching.Types;
using Xunit;

namespace Rendario.Stitching.Algorithms.Tests
{
    public class BlendingTests
    {
        /// <summary>Tiles cut from the source with their positions set where they were cut, relative to the first tile.</summary>
        private static TileSet PositionedTiles(RawImage source, out Point[,] cutAt)
        {
            TileSet tileSet = TestImages.CutTileSet(source, 2, 3, new Size(64, 64), 0.25, TestImages.Offsets, out cutAt);
            // Each position is the cut point minus that of tile (0,0), so the first tile lies at
            // the origin and the others keep their cut offsets.
            foreach (Tile tile in tileSet.Tiles)
                tile.PositioningDetails.SetToCalculated(new PointF(cutAt[tile.Row, tile.Column].X - cutAt[0, 0].X, cutAt[tile.Row, tile.Column].Y - cutAt[0, 0].Y), true);
            return tileSet;
        }

        /// <summary>Checks that the canvas area, placed with its montage origin, shows the source where the tiles were cut.</summary>
        internal static void AssertShowsSource(RawImage source, ILargeImage canvas, Rectangle area, Point montageAtCanvas, Point firstCut)
        {
            using RawImage content = canvas.GetImageData(area);
            for (int y = 0; y < area.Height; y++)
                for (int x = 0; x < area.Width; x++)
                {
                    // A canvas pixel is traced back to the source by removing the montage origin
                    // and adding the first tile's cut point. For example, with montageAtCanvas
                    // (-1,-1), canvas (0,0) maps to firstCut + (1,1). The values must match
                    // exactly.
                    int sx = area.X + x - montageAtCanvas.X + firstCut.X, sy = area.Y + y - montageAtCanvas.Y + firstCut.Y;
                    Assert.True(TestImages.Pixel(source, sx, sy) == TestImages.Pixel(content, x, y), $"canvas ({area.X + x},{area.Y + y})");
                }
        }

        private static StitchManager Manager(TileSet tileSet, Size? canvasSize = null)
        {
            StitchManager manager = Wiring.ManagerFactory().Create();
            manager.TileSet = tileSet;
            // A null canvasSize leaves the canvas size to the blender; only the custom-size test
            // passes one.
            manager.Stitching = Wiring.BlenderFactory().Create(canvasSize);
            return manager;
        }

        [Fact]
        public void StitchTiles_pastes_the_tiles_where_they_lie_and_reports_each_tile()
        {
            using RawImage source = TestImages.Texture(300, 220);
            TileSet tileSet = PositionedTiles(source, out Point[,] cutAt);
            StitchManager manager = Manager(tileSet);
            var blended = new List<Tile>();
            int progressReports = 0;
            ((SimpleBlender)manager.Stitching).TileBlended += (s, e) => blended.Add(e.Tile);
            manager.ProgressChanged += (s, e) => progressReports++;

            TileSetWorkerResults results = manager.StitchTiles();

            Assert.Equal(TileSetWorkerResults.OperationResult.Success, results.ExecutionResult);
            Assert.Equal("Stitching done.", manager.StatusMessage);
            // tiles lie at (0,0) (50,-1) (94,1) / (1,50) (47,46) (99,48): cropped to the area every edge tile covers
            Rectangle cropped = Rectangle.FromLTRB(1, 1, 94 + 64, 46 + 64);
            Assert.Equal(cropped.Size, new Size(manager.Montage.Width, manager.Montage.Height));
            // The cropped montage starts at tile position (1,1), so its origin sits at (-1,-1)
            // relative to the montage pixels.
            AssertShowsSource(source, manager.Montage, new Rectangle(0, 0, cropped.Width, cropped.Height), new Point(-cropped.X, -cropped.Y), cutAt[0, 0]);
            Assert.Equal(6, blended.Count);
            // Twelve is twice the number of tiles; only this lower bound is required.
            Assert.True(progressReports >= 12);
        }

        [Fact]
        public void StitchTiles_without_cropping_takes_the_full_area_and_a_custom_size_centres_the_montage()
        {
            using RawImage source = TestImages.Texture(300, 220);
            TileSet tileSet = PositionedTiles(source, out Point[,] cutAt);
            StitchManager full = Manager(tileSet);
            ((BaseTileSetBlender)full.Stitching).EnableCropping = false;
            StitchManager custom = Manager(tileSet, new Size(200, 140));

            full.StitchTiles();
            custom.StitchTiles();

            var cropped = new Rectangle(1, 1, 157, 109);
            // Without cropping the montage spans all the tiles, x from 0 to 99 + 64 = 163 and y
            // from -1 to 50 + 64 = 114, giving 163 × 115.
            Rectangle area = Rectangle.FromLTRB(0, -1, 99 + 64, 50 + 64);
            Assert.Equal(area.Size, new Size(full.Montage.Width, full.Montage.Height));
            // The tile at y -1 puts the montage origin at (0,1) on the canvas, so the cropped
            // region is checked one row lower, starting at (1,2).
            AssertShowsSource(source, full.Montage, new Rectangle(cropped.X, cropped.Y + 1, cropped.Width, cropped.Height), new Point(0, 1), cutAt[0, 0]);
            Assert.Equal(new Size(200, 140), new Size(custom.Montage.Width, custom.Montage.Height));
            // The custom canvas centres the cropped 157 × 109 area. Integer division gives (200 -
            // 157) / 2 = 21 and (140 - 109) / 2 = 15, so montageAt is (20,14) and the checked
            // region starts at (21,15).
            Point montageAt = new Point(-cropped.X + (200 - cropped.Width) / 2, -cropped.Y + (140 - cropped.Height) / 2);
            AssertShowsSource(source, custom.Montage, new Rectangle(montageAt.X + cropped.X, montageAt.Y + cropped.Y, cropped.Width, cropped.Height), montageAt, cutAt[0, 0]);
        }

        [Fact]
        public void StitchTiles_is_refused_without_canvas_or_canvas_factory()
        {
            using RawImage source = TestImages.Texture(300, 220);
            StitchManager manager = Manager(PositionedTiles(source, out _));
            ((BaseTileSetBlender)manager.Stitching).CanvasProvider = null;

            TileSetWorkerResults results = manager.StitchTiles();

            Assert.Equal(TileSetWorkerResults.OperationResult.Error, results.ExecutionResult);
            Assert.Equal(StitchManagerState.Error, manager.State);
            Assert.Equal("No canvas has been set to stitch into, nor is there a factory available to create one.", manager.StatusMessage);
        }

        /// <summary>A 1 x 2 set of uniform tiles (values 60 and 120) that overlap by 25 % at their nominal places.</summary>
        private static TileSet UniformPair(Size tileSize)
        {
            var tileSet = new TileSet(1, 2, tileSize, 0.25, 0.25);
            using var ripl = new RIPL();
            for (int column = 0; column < 2; column++)
            {
                // Each tile owns its own 8-bit image, filled with 60 or 120. The RIPL instance is
                // only used for filling and is disposed on return.
                var image = new RawImage(tileSize.Width, tileSize.Height, RawImage.Encoding.UNSIGNED, 8, RawImage.Access.READWRITE);
                ripl.Basic.SetTo(image, 60 * (column + 1));
                var tile = new Tile(0, column, image);
                // The second tile sits at 0.75 × width, which is 48 for a 64-wide tile. The pair
                // then spans 112 pixels, with columns 48 to 63 shared.
                tile.PositioningDetails.SetToCalculated(new PointF(column * tileSize.Width * 0.75f, 0), true);
                tileSet.Tiles.Add(tile);
            }
            return tileSet;
        }

        [Theory]
        [InlineData(true, 60)]
        [InlineData(false, 120)]
        public void SimpleBlender_stitch_order_decides_which_tile_covers_the_overlap(bool inversedOrder, int overlapValue)
        {
            TileSet tileSet = UniformPair(new Size(64, 32));
            StitchManager manager = Manager(tileSet);
            ((SimpleBlender)manager.Stitching).UseInversedTileStitchOrder = inversedOrder;

            manager.StitchTiles();

            using RawImage montage = manager.Montage.GetImageData(new Rectangle(0, 0, 112, 32));
            // Column 10 lies only in the first tile, 55 in the shared columns 48 to 63, and 100
            // only in the second. By default the later tile covers the overlap (120); with the
            // inversed order the first tile does (60).
            Assert.Equal(60, TestImages.Pixel(montage, 10, 10));
            Assert.Equal(overlapValue, TestImages.Pixel(montage, 55, 10));
            Assert.Equal(120, TestImages.Pixel(montage, 100, 10));
        }

        [Fact]
        public void Tile_is_stitched_at_its_manual_position_when_that_method_is_chosen()
        {
            TileSet tileSet = UniformPair(new Size(64, 32));
            Tile second = tileSet.Tiles.Last();
            second.PositioningDetails.ManualPosition = new PointF(32, 0);
            second.PositioningDetails.PositioningMethod = TilePositioningMethod.Manual;
            StitchManager manager = Manager(tileSet);

            manager.StitchTiles();

            // A width of 96 = 32 + 64 shows the manual position was used; the calculated position
            // of 48 would give 112.
            Assert.Equal(96, manager.Montage.Width);
            using RawImage montage = manager.Montage.GetImageData(new Rectangle(0, 0, 96, 32));
            Assert.Equal((60, 60, 120), (TestImages.Pixel(montage, 10, 10), TestImages.Pixel(montage, 60, 10), TestImages.Pixel(montage, 70, 10)));
        }

        [Fact]
        public void SimpleBlender_imprints_tile_borders_and_numbers_into_the_montage_only()
        {
            TileSet tileSet = UniformPair(new Size(256, 128));
            StitchManager manager = Manager(tileSet);
            var blender = (SimpleBlender)manager.Stitching;
            blender.ImprintTileBorders = true;
            blender.ImprintTileNumbers = true;

            manager.StitchTiles();

            using RawImage montage = manager.Montage.GetImageData(new Rectangle(0, 0, 448, 128));
            // Rows 0 and 127 and column 255 are tile edges and must carry the border value 255,
            // while row 60 inside the first tile keeps 60. Column 255 is the first tile's last
            // column and lies inside the overlap.
            Assert.Equal(255, TestImages.Pixel(montage, 100, 0));
            Assert.Equal(255, TestImages.Pixel(montage, 100, 127));
            Assert.Equal(255, TestImages.Pixel(montage, 255, 50));
            Assert.Equal(60, TestImages.Pixel(montage, 100, 60));
            // The tile number is expected near the top-left corner; more than ten saturated pixels
            // in this 58 × 18 patch count as a label.
            int labelPixels = 0;
            for (int y = 2; y < 20; y++)
                for (int x = 2; x < 60; x++)
                    labelPixels += TestImages.Pixel(montage, x, y) == 255 ? 1 : 0;
            Assert.True(labelPixels > 10, $"{labelPixels} label pixels");
            // The tile's own image still holds 60, so imprinting changes only the montage.
            Assert.Equal(60, TestImages.Pixel(tileSet.Tiles.FirstTile.Image, 0, 0));
        }

        [Theory]
        [InlineData("SimpleGradual")]
        [InlineData("Gradual")]
        [InlineData("EnhancedGradual")]
        public void Gradual_blenders_pass_from_one_tile_to_the_next_across_the_overlap(string kind)
        {
            TileSet tileSet = UniformPair(new Size(64, 32));
            StitchManager manager = Manager(tileSet);
            // EnhancedGradualBlender is obtained from its factory with a null canvas size; the
            // other two blenders are constructed directly.
            manager.Stitching = kind switch
            {
                "SimpleGradual" => new SimpleGradualBlender(Wiring.NormalizerFactory(), NullLogger<SimpleGradualBlender>.Instance),
                "Gradual" => new GradualBlender(Wiring.NormalizerFactory(), NullLogger<GradualBlender>.Instance),
                _ => new Blending.Factories.EnhancedGradualBlenderFactory(Wiring.NormalizerFactory(), NullLogger<EnhancedGradualBlender>.Instance).Create(null)
            };

            TileSetWorkerResults results = manager.StitchTiles();

            Assert.Equal(TileSetWorkerResults.OperationResult.Success, results.ExecutionResult);
            using RawImage montage = manager.Montage.GetImageData(new Rectangle(0, 0, 112, 32));
            var row = new int[112];
            for (int x = 0; x < 112; x++)
                row[x] = TestImages.Pixel(montage, x, 16);
            // Columns 5 and 106 lie outside the overlap and must keep their tile values.
            Assert.Equal(60, row[5]);
            Assert.Equal(120, row[106]);
            // Along row 16 every value must stay between the two tile values, some column from 48
            // to 63 must be strictly between them, and the values must never fall from left to
            // right.
            Assert.All(row, value => Assert.InRange(value, 60, 120));
            Assert.Contains(row.Skip(48).Take(16), value => value > 60 && value < 120);
            for (int x = 1; x < 112; x++)
                Assert.True(row[x] >= row[x - 1], $"montage falls at x {x}: {row[x - 1]} to {row[x]}");
        }

        [Theory]
        [InlineData(128, 0.25, 0.95)]
        [InlineData(48, 0.5, 0.85)] // correction curves along the top and bottom shorter than the smoothing mask; the seam lies mid-tile
        public void Brightness_normalizer_brings_a_darker_tile_to_its_neighbours_brightness(int width, double overlap, double lowestNormalizedStep)
        {
            using RawImage source = TestImages.Texture(340, 340);
            TileSet tileSet = TestImages.CutTileSet(source, 2, 2, new Size(width, 128), overlap, null, out Point[,] cutAt);
            foreach (Tile tile in tileSet.Tiles)
                tile.PositioningDetails.SetToCalculated(new PointF(cutAt[tile.Row, tile.Column].X - 20, cutAt[tile.Row, tile.Column].Y - 20), true);
            Tile darker = tileSet.Tiles.First(t => t.Row == 0 && t.Column == 1);
            using (var ripl = new RIPL())
                ripl.Basic.Divide(darker.Image, 1 / 0.7, darker.Image);

            // Returns the ratio of the montage's summed pixels in an area to the source's sum in
            // the same area, located from the first tile's cut point. Because each strip is
            // measured against its own source area, texture differences cancel out of the step.
            double Brightness(ILargeImage montage, Rectangle area)
            {
                using RawImage stitched = montage.GetImageData(area);
                using RawImage original = TestImages.Cut(source, cutAt[0, 0].X + area.X, cutAt[0, 0].Y + area.Y, area.Width, area.Height);
                double sumStitched = 0, sumOriginal = 0;
                for (int y = 0; y < area.Height; y++)
                    for (int x = 0; x < area.Width; x++)
                    {
                        sumStitched += TestImages.Pixel(stitched, x, y);
                        sumOriginal += TestImages.Pixel(original, x, y);
                    }
                return sumStitched / sumOriginal;
            }

            // the first tile covers the overlap and ends at x width, where the darker tile shows
            double StepAcrossSeam(bool normalize)
            {
                StitchManager manager = Manager(tileSet);
                ((BaseTileSetBlender)manager.Stitching).NormalizeBrightness = normalize;
                manager.StitchTiles();
                // Compares the 8 × 40 strip just right of the seam with the one just left of it.
                // Without normalisation the step stays near the 0.7 scale; with normalisation it
                // comes close to 1.
                return Brightness(manager.Montage, new Rectangle(width, 20, 8, 40)) / Brightness(manager.Montage, new Rectangle(width - 8, 20, 8, 40));
            }

            Assert.InRange(StepAcrossSeam(false), 0.65, 0.75);
            Assert.InRange(StepAcrossSeam(true), lowestNormalizedStep, 1.05);
        }

        [Fact]
        public void Single_tile_is_stitched_with_normalised_brightness_before_any_tile_set()
        {
            TileSet tileSet = UniformPair(new Size(64, 32));
            // The blender is driven directly, without a StitchManager, and only the first tile is
            // stitched.
            SimpleBlender blender = Wiring.BlenderFactory().Create(null);
            blender.TileSet = tileSet;
            blender.NormalizeBrightness = true;

            blender.StitchTile(tileSet.Tiles.FirstTile);

            using RawImage montage = blender.Canvas.GetImageData(new Rectangle(0, 0, 112, 32));
            // The lone tile keeps its value 60, and column 100, covered only by the unstitched
            // second tile, stays 0.
            Assert.Equal((60, 0), (TestImages.Pixel(montage, 10, 10), TestImages.Pixel(montage, 100, 10)));
        }

        [Fact]
        public void Normalised_stitching_keeps_the_tile_images_for_the_next_run()
        {
            TileSet tileSet = UniformPair(new Size(64, 32));
            StitchManager manager = Manager(tileSet);
            ((BaseTileSetBlender)manager.Stitching).NormalizeBrightness = true;

            manager.StitchTiles();
            // A second, non-normalising run on the same tile set must still succeed and must see
            // the first tile's original value.
            TileSetWorkerResults again = Manager(tileSet).StitchTiles();

            Assert.Equal(TileSetWorkerResults.OperationResult.Success, again.ExecutionResult);
            Assert.Equal(60, TestImages.Pixel(tileSet.Tiles.FirstTile.Image, 0, 0));
        }
    }
}
