/*
 * Builds reproducible 8-bit test images and cuts tile sets from them at known places, so alignment
 * results can be checked against where each tile really came from. Texture fills a grid with
 * seeded random values, smooths it with Blur and stretches the result onto the byte range.
 * CutTileSet then copies one rectangle per tile through Cut and reports each rectangle's corner in
 * cutAt.
 */
using System;
using System.Drawing;
using Rendario.Imaging;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Tests
{
    /// <summary>Textured test images and tile sets cut from them at known places.</summary>
    internal static class TestImages
    {
        public static RawImage Texture(int width, int height, int seed = 1)
        {
            // A fixed seed gives the same texture on every run, so expected results stay stable
            // between runs.
            var random = new Random(seed);
            var values = new double[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    values[y, x] = random.NextDouble();
            // Smoothing with radius 1 makes neighbouring pixels correlated instead of independent
            // noise.
            values = Blur(values, 1);
            double min = double.MaxValue, max = double.MinValue;
            foreach (double v in values) { min = Math.Min(min, v); max = Math.Max(max, v); }
            var image = new RawImage(width, height, RawImage.Encoding.UNSIGNED, 8, RawImage.Access.READWRITE);
            var pixels = image.GetWriteAccess<byte>();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y, x] = (byte)(10 + 235 * (values[y, x] - min) / (max - min));
            return image;
        }

        private static double[,] Blur(double[,] values, int radius)
        {
            int h = values.GetLength(0), w = values.GetLength(1);
            var result = new double[h, w];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    double sum = 0;
                    int n = 0;
                    // Takes the mean over a window clipped to the array. n counts the pixels
                    // actually summed, which for radius 1 is 4 at a corner, 6 on an edge and 9
                    // inside.
                    for (int j = Math.Max(0, y - radius); j <= Math.Min(h - 1, y + radius); j++)
                        for (int i = Math.Max(0, x - radius); i <= Math.Min(w - 1, x + radius); i++, n++)
                            sum += values[j, i];
                    result[y, x] = sum / n;
                }
            return result;
        }

        public static RawImage Cut(RawImage source, int x, int y, int width, int height)
        {
            // The RIPL instance is disposed when the method returns. The image handed back is what
            // Conversions.Copy produced for the rectangle.
            using var ripl = new RIPL();
            return ripl.Conversions.Copy(source, new Rectangle(x, y, width, height));
        }

        /// <summary>
        /// Indexed as [y, x], row first.
        /// </summary>
        public static byte Pixel(RawImage image, int x, int y) => image.GetReadAccess<byte>()[y, x];

        /// <summary>
        ///   Tiles of a rows x columns grid with the overlap, each cut at its nominal place plus its offset
        ///   (offsets[row, column] in pixels); the places the tiles were cut from are returned in <paramref name="cutAt"/>.
        /// </summary>
        public static TileSet CutTileSet(RawImage source, int rows, int columns, Size tileSize, double overlap, Point[,] offsets, out Point[,] cutAt)
        {
            var tileSet = new TileSet(rows, columns, tileSize, overlap, overlap);
            cutAt = new Point[rows, columns];
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    // A null offsets array cuts every tile exactly at its nominal place.
                    Point offset = offsets == null ? Point.Empty : offsets[row, column];
                    // The nominal place is a 20 px margin plus the step, which is tile size times
                    // (1 − overlap). For 64 px tiles with 0.25 overlap the step is 48, so column 2
                    // starts at x = 116 before its offset. The margin keeps small negative offsets
                    // inside the source.
                    var at = new Point(20 + (int)(column * tileSize.Width * (1 - overlap)) + offset.X,
                                       20 + (int)(row * tileSize.Height * (1 - overlap)) + offset.Y);
                    cutAt[row, column] = at;
                    tileSet.Tiles.Add(new Tile(row, column, Cut(source, at.X, at.Y, tileSize.Width, tileSize.Height)));
                }
            return tileSet;
        }

        /// <summary>Small offsets of the tiles of a 2 x 3 grid from their nominal places.</summary>
        public static readonly Point[,] Offsets =
        {
            { new Point(0, 0), new Point(2, -1), new Point(-2, 1) },
            { new Point(1, 2), new Point(-1, -2), new Point(3, 0) },
        };
    }
}
