/*
 * Checks both row-by-row aligners against a known answer. A textured source is cut into a 2 × 3
 * grid of overlapping tiles at recorded points, and each aligner registers the set. Every
 * registration must then match the difference of the recorded cut points.
 */
using System;
using System.Drawing;
using Microsoft.Extensions.Logging.Abstractions;
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.Alignment;
using Rendario.Stitching.Types;
using Xunit;

namespace Rendario.Stitching.Algorithms.Tests
{
    public class AlignerTests
    {
        /// <summary>
        /// Any kind other than "Pyramid" gives the control-point aligner with three control points.
        /// </summary>
        private static BaseRowByRowAligner CreateAligner(string kind) => kind switch
        {
            "Pyramid" => new PyramidAligner(Wiring.ValidatorFactory(), NullLogger<PyramidAligner>.Instance),
            _ => new ControlPointAligner(NullLogger<ControlPointAligner>.Instance) { NumberOfControlPoints = 3 }
        };

        [Theory]
        [InlineData("Pyramid", 64)]
        [InlineData("ControlPoint", 128)]
        public void Aligner_registers_each_tile_to_its_top_and_left_neighbours(string kind, int tileSize)
        {
            using RawImage source = TestImages.Texture(3 * tileSize + 60, 2 * tileSize + 60);
            // cutAt records where each tile was taken from the source, by row and column, and the
            // expected shifts are derived from it.
            TileSet tileSet = TestImages.CutTileSet(source, 2, 3, new Size(tileSize, tileSize), 0.25, TestImages.Offsets, out Point[,] cutAt);
            BaseRowByRowAligner aligner = CreateAligner(kind);
            aligner.TileSet = tileSet;
            aligner.TileImageProvider = new TileImageFactory();

            TileSetWorkerResults results = aligner.RegisterTileSet();

            Assert.Equal(TileSetWorkerResults.OperationResult.Success, results.ExecutionResult);
            // Each tile is linked to its left and upper neighbours: 2 rows × 2 left links plus 3
            // columns × 1 upper link gives 7.
            Assert.Equal(7, aligner.TileRegistrations.Count);
            foreach (TileRegistration registration in aligner.TileRegistrations)
            {
                Point tile = cutAt[registration.Tile.Row, registration.Tile.Column];
                Point reference = cutAt[registration.ReferenceTile.Row, registration.ReferenceTile.Column];
                // A registration passes when its relative position lies within one pixel of the
                // cut offset on each axis.
                Assert.True(Math.Abs(registration.RelativePosition.X - (tile.X - reference.X)) <= 1
                    && Math.Abs(registration.RelativePosition.Y - (tile.Y - reference.Y)) <= 1,
                    $"{registration}, cut {tile.X - reference.X},{tile.Y - reference.Y}");
            }
        }
    }
}
