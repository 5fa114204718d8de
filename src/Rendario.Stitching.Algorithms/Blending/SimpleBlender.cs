/*
 * Stitches tiles onto the canvas by plain pasting, with no blending. Each tile image can first be
 * annotated with a border and a row-column label. It is then pasted at its stitch position, so a
 * later tile overwrites an earlier one where they overlap. The default iteration runs the tile set
 * in reverse row-by-row order, which leaves the first tiles on top. The base blender calls
 * StitchTileImage with each tile's image and position. The canvas either comes from the canvas
 * factory or is supplied together with an origin.
 */
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.Blending.Factories;
using Rendario.Stitching.Types;
using Rendario.Stitching.Utility;
using Maps.Common.LargeImage;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Drawing;

namespace Rendario.Stitching.Algorithms.Blending
{
    public class SimpleBlender : BaseTileSetBlender
    {
        public const int DefaultTileBorderLineWidth = 2;

        [Category("Behavior")]
        [Description("Switch to begin stitching with the last tile instead of the first, which favors first scan of pixels in the end result")]
        public bool UseInversedTileStitchOrder { get; set; }


        [Category("Diagnostics")]
        [Description("Switch to imprint the borders of the tiles to analyze where they were stitched.")]
        public bool ImprintTileBorders { get; set; }


        [Category("Diagnostics")]
        [Description("Switch to imprint the tile numbers (row, column) in the tiles to analyze where they were stitched.")]
        public bool ImprintTileNumbers { get; set; }


        [Category("Diagnostics")]
        [Description("The width (in pixels) of the tile border when ImprintTileBorders is enabled")]
        public int TileBorderLineWidth { get; set; }


        /// <summary>
        /// The constructors chain down to the full one. The shorter ones supply a null tile set, a
        /// new TileImageFactory and a new LargeRawImageFactory.
        /// </summary>
        public SimpleBlender(ILogger<SimpleBlender> logger, BrightnessNormalizerFactory brightnessNormalizerFactory) : this(null, brightnessNormalizerFactory, logger) { }
        public SimpleBlender(Size? customSize, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<SimpleBlender> logger) : this(null, customSize, brightnessNormalizerFactory, logger) { }

        public SimpleBlender(TileSet tileSet, Size? customSize, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<SimpleBlender> logger) : this(tileSet, customSize, new TileImageFactory(), new LargeRawImageFactory(), brightnessNormalizerFactory, logger) { }

        public SimpleBlender(TileSet tileSet, Size? customSize, ITileImageFactory tileImageFactory, ILargeImageFactory canvasFactory, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<SimpleBlender> logger) : base(tileSet, tileImageFactory, canvasFactory, customSize, brightnessNormalizerFactory, logger)
        {
            SetSwitchesToDefault();
        }

        /// <summary>
        /// Works on an existing canvas: the canvas factory is passed as null, and the given canvas
        /// and origin are set after the switches have been defaulted.
        /// </summary>
        public SimpleBlender(TileSet tileSet, Size? customSize, ITileImageFactory tileImageFactory, ILargeImage existingCanvas, Point canvasOrigin, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<SimpleBlender> logger) : this(tileSet, customSize, tileImageFactory, null, brightnessNormalizerFactory, logger)
        {
            SetCanvas(existingCanvas, canvasOrigin);
        }

        private void SetSwitchesToDefault()
        {
            // Reverse order is the default. The last-visited tile is pasted last and wins every
            // overlap, so the pixels of the first-scanned tiles are what appear in the result.
            UseInversedTileStitchOrder = true;
            ImprintTileBorders = false;
            TileBorderLineWidth = DefaultTileBorderLineWidth;
        }

        public override string DisplayName => "Simple blender";

        protected override TileSetIterator ProcessTileSetGetIterator(params object[] parameters)
        {
            if (UseInversedTileStitchOrder)
            {
                return TileSet.Tiles.GetRowByRowIteratorReversed();
            }
            else
            {
                return TileSet.Tiles.GetRowByRowIterator();
            }
        }
        protected override void StitchTileImage(Tile tile, RawImage tileImage, PointF tileStitchPosition)
        {
            // AnnotateTileIfRequired may return the very object it was given. Only a newly
            // annotated copy is disposed here; tileImage itself is left to the caller.
            RawImage outImage = AnnotateTileIfRequired(tileImage, tile);
            ImagePaster imagePaster = new ImagePaster(Canvas);
            imagePaster.Paste(outImage, tileStitchPosition);
            if (tileImage != outImage)
            {
                outImage.Dispose();
            }
        }

        /// <summary>
        /// Each annotation returns a new image, and intermediates are disposed along the way. At
        /// most one new image comes back besides the input.
        /// </summary>
        private RawImage AnnotateTileIfRequired(RawImage tileImage, Tile tile)
        {
            RawImage outputImage = tileImage;
            if (ImprintTileBorders)
            {
                outputImage = ImageAnnotations.DrawBorder(tileImage, TileBorderLineWidth);
            }
            if (ImprintTileNumbers)
            {
                RawImage originalImage = outputImage;
                string label = $"({tile.Row},{tile.Column})";
                // Font size scales with tile width at 32 points per 1024 pixels, with the fraction
                // truncated. For example, a 2048-pixel-wide tile gets 64 and a 512-pixel-wide tile
                // gets 16.
                int fontSize = (int)(32 * (tileImage.Descriptor.Width / (float)1024));
                using (Font font = new Font("Arial", fontSize))
                {
                    outputImage = ImageAnnotations.DrawLabel(outputImage, label, font);
                }
                // The bordered intermediate is freed once the labelled copy exists. The input tile
                // image is never freed here.
                if (originalImage != tileImage)
                {
                    originalImage.Dispose();
                }
            }
            return outputImage;
        }
    }
}
