/*
 * Checks the shared tile helpers with small, hand-computed cases. They cover overlap rectangles
 * between neighbouring tiles, cutting strips and corners from an image, and pasting with clipping
 * into a large canvas. They also cover point statistics and the grid arithmetic of TileMath. Sizes
 * and positions are chosen so each expected number follows directly from them.
 */
using System;
using System.Drawing;
using Maps.Common.LargeImage;
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.Blending;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;
using Xunit;

namespace Rendario.Stitching.Algorithms.Tests
{
    public class CommonTests
    {
        [Fact]
        public void Overlap_helper_finds_nominal_and_actual_overlaps_and_checks_their_limits()
        {
            var helper = new TileImageOverlapHelper(new Size(64, 40), 0.25, 0.5);
            var tile = new Tile(0, 0, new Size(64, 40));
            var right = new Tile(0, 1, new Size(64, 40));
            tile.PositioningDetails.SetToCalculated(new PointF(0, 0), true);
            right.PositioningDetails.SetToCalculated(new PointF(50, 3), true);

            // For a 64 × 40 tile with 0.25 horizontal and 0.5 vertical overlap, the top strip is
            // 20 rows high. The right strip starts at 48 (64 − 16) and is 16 wide. The
            // bottom-right-centre area is the intersection of the right and bottom strips,
            // (48,20,16,20).
            Assert.Equal(new Rectangle(0, 0, 64, 20), helper.GetOverlap(AdjacentPosition.Top));
            Assert.Equal(new Rectangle(48, 0, 16, 40), helper.GetOverlap(AdjacentPosition.Right));
            Assert.Equal(new Rectangle(48, 20, 16, 20), helper.GetOverlap(AdjacentPosition.BottomRightCenter));
            // The actual overlap is the intersection in the first tile's coordinates: x 50 to 64
            // and y 3 to 40, giving 14 × 37.
            Assert.Equal(new Rectangle(50, 3, 14, 37), TileImageOverlapHelper.GetActualOverlap(tile, right));
            Assert.True(TileImageOverlapHelper.IsActualOverlapWithinLimits(tile, right, 0.25, 0.25));
            right.PositioningDetails.SetToCalculated(new PointF(70, 0), true);
            // At x 70 the right tile starts beyond the first tile's width of 64, so they no longer
            // overlap and the check fails.
            Assert.False(TileImageOverlapHelper.IsActualOverlapWithinLimits(tile, right, 0.25, 0.25));
            Assert.Throws<NotSupportedException>(() => helper.GetOverlap(AdjacentPosition.TopLeft));
            // An overlap fraction of 1.5 is refused as out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => helper.OverlapX = 1.5);
        }

        [Fact]
        public void Image_cutter_cuts_borders_and_corners_and_refuses_sizes_beyond_the_image()
        {
            using RawImage image = TestImages.Texture(20, 10);
            using var cutter = new ImageCutter(image);

            using RawImage right = cutter.GetRight(4);
            using RawImage corner = cutter.GetBottomLeft(3, 2);

            Assert.Equal(new Size(4, 10), right.Descriptor.Size);
            // GetRight(4) takes columns 16 to 19, so column 1 of the strip is image column 17.
            // GetBottomLeft(3, 2) takes columns 0 to 2 of rows 8 and 9, so corner (2,1) is image
            // (2,9).
            Assert.Equal(TestImages.Pixel(image, 17, 5), TestImages.Pixel(right, 1, 5));
            Assert.Equal(TestImages.Pixel(image, 2, 9), TestImages.Pixel(corner, 2, 1));
            // A top strip of 11 rows does not fit into the 10-row image.
            Assert.Throws<ArgumentOutOfRangeException>(() => cutter.GetTop(11));
            Assert.Throws<ArgumentOutOfRangeException>(() => cutter.GetWithoutBorders(0, 6));
        }

        [Fact]
        public void Image_paster_clips_what_lies_outside_the_canvas()
        {
            ILargeImage canvas = new LargeRawImageFactory().Create(new Size(10, 10), RawImage.Encoding.UNSIGNED, 8);
            using RawImage image = TestImages.Texture(6, 6);
            var paster = new ImagePaster(canvas);

            // The 6 × 6 image at (7,-2) covers canvas x 7 to 12 and y -2 to 3, but only x 7 to 9
            // and y 0 to 3 land on the canvas. So canvas (9,0) holds image (2,2) and canvas (7,3)
            // holds image (0,5).
            paster.Paste(image, new PointF(7, -2));
            // This paste lies wholly outside the canvas and must leave it untouched without
            // failing.
            paster.Paste(image, new PointF(20, 20));

            using RawImage content = canvas.GetImageData(new Rectangle(0, 0, 10, 10));
            Assert.Equal(TestImages.Pixel(image, 2, 2), TestImages.Pixel(content, 9, 0));
            Assert.Equal(TestImages.Pixel(image, 0, 5), TestImages.Pixel(content, 7, 3));
            // Canvas pixels outside both pastes stay at zero.
            Assert.Equal(0, TestImages.Pixel(content, 6, 0));
            Assert.Equal(0, TestImages.Pixel(content, 9, 9));
        }

        [Fact]
        public void Point_statistics_give_mean_sigma_and_median_and_refuse_no_data()
        {
            var statistics = new PointStatistics(new[] { new PointF(1, 10), new PointF(3, 30), new PointF(8, 20), new PointF(4, 40) });

            // The X values 1, 3, 8 and 4 average 4, and sorted as 1, 3, 4, 8 their median is (3 +
            // 4) / 2 = 3.5. The Y values have both mean and median 25.
            Assert.Equal(new PointF(4, 25), statistics.Mean);
            Assert.Equal(new PointF(3.5f, 25), statistics.Median);
            // Only lower bounds are checked. The X deviations −3, −1, 4, 0 give a spread of at
            // least 2.5, and the Y deviations give at least 11.
            Assert.True(statistics.Sigma.X > 1 && statistics.Sigma.Y > 5);
            Assert.Throws<InvalidOperationException>(() => new PointStatistics().Mean);
            // Identical points must give exactly zero spread, with no rounding remainder.
            Assert.Equal(PointF.Empty, new PointStatistics(new[] { new PointF(1.1f, 3.3f), new PointF(1.1f, 3.3f) }).Sigma);
        }

        [Fact]
        public void Tile_math_relates_grid_positions_overlaps_and_shifts()
        {
            var tileSize = new Size(64, 40);

            // Each of the two column seams takes 16 (0.25 × 64) and the single row seam takes 10
            // (0.25 × 40), giving 160 × 70.
            Assert.Equal(new Size(3 * 64 - 2 * 16, 2 * 40 - 10), TileMath.CalcPerfectMontageSize(2, 3, tileSize, 0.25, 0.25));
            Assert.Equal(new PointF(-48, 0), tileSize.CalcRelativePosition(AdjacentPosition.Right, 0.25, 0.25));
            // The nominal step from a left neighbour is (48,0), so the measured (50,-1) leaves a
            // shift of (2,-1).
            Assert.Equal(new PointF(2, -1), TileMath.CalcShift(tileSize, AdjacentPosition.Left, 0.25, 0.25, new PointF(50, -1)));
            // At 60 the tiles share 4 columns; at 65 the offset exceeds the 64-pixel width, so the
            // position falls outside the limits.
            Assert.True(TileMath.IsRelativePositionWithinOverlapLimits(new PointF(60, 0), AdjacentPosition.Left, tileSize, 0.25, 0.25));
            Assert.False(TileMath.IsRelativePositionWithinOverlapLimits(new PointF(65, 0), AdjacentPosition.Left, tileSize, 0.25, 0.25));
            // An X overlap of 0.6 is expected to leave no unoverlapped area, so the result is the
            // empty rectangle.
            Assert.Equal(RectangleF.Empty, TileMath.CalcUnoverlappedTileSize(tileSize, 0.6, 0.1));
        }
    }
}
