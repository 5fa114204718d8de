/*
 * Pastes tiles onto a canvas one after another and blends each into whatever the canvas already
 * holds, without looking up neighbors. For each pasted region it reads the canvas pixels and takes
 * from them a mask of pixels already in use. It thins that mask into a hard or blurred transition,
 * blends the tile in through it, writes the region back and marks the newly covered pixels. Tiles
 * wider than the sub-tile size can be split into pieces that are stitched independently. Reversing
 * the stitch order changes which tile's pixels are already present when the others are blended in.
 */
using Rendario.Imaging;
using static Rendario.Imaging.RIPL;
using Rendario.Stitching.Algorithms.Blending.Factories;
using Rendario.Stitching.Types;
using Maps.Common.LargeImage;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Drawing;

namespace Rendario.Stitching.Algorithms.Blending
{
    /// <summary>
    /// Finds overlaps from the pixels already marked in the canvas, not from tile geometry.
    /// </summary>
    public class GradualBlender : BaseTileSetBlender
    {
        #region Constants

        public const int DefaultMinimumTransitionSize = 10;

        #endregion

        #region MaskImprinter

        /// <summary>
        /// Created once per blender and shared across all tiles; it both reads and marks used
        /// pixels in canvas data, so the stitch order decides what each tile blends against.
        /// </summary>
        private MaskImprinter MaskImprinter { get; set; }

        #endregion

        #region Performance Switches Properties

        [Category("Performance")]
        [Description("Size for subdividing tiles (if enabled)")]
        public int SubTileSize
        {
            get;
            set;
        }

        [Category("Performance")]
        [Description("If true, tiles will be broken down into 'subtiles'; purpose is for memory reasons " )]
        public bool SubTilingEnabled
        {
            get;
            set;
        }

        [Category("Behavior")]
        [Description("Switch to enable or disable smooth blending (if false the transistions will be 'hard')")]
        public bool EnableBlending
        {
            get;
            set;
        }

        [Category("Behavior")]
        [Description("If set, the number of pixels used to transition one image into its neighbor; if not set it's automatically determined")]
        public int? SpecificTransitionAreaSize
        {
            get;
            set;
        }

        /// <summary>
        /// Same formula as in the enhanced blender: half the overlap along the smaller axis,
        /// truncated.
        /// </summary>
        public static int RecommendedTransitionSize(Size tileSize, double overlapX, double overlapY)
        {
            return (int)Math.Min(overlapX * tileSize.Width / 2d, overlapY * tileSize.Height / 2d);
        }

        [Category("Behavior")]
        [Description("Minimum number of pixels used to transition one image into its neighbor")]
        public int MinimumTransitionSize
        {
            get;
            set;
        }

        [Category("Behavior")]
        [Description("Switch to begin stitching with the last tile instead of the first, which favors first scan of pixels in the end result")]
        public bool UseInversedTileStitchOrder
        {
            get;
            set;
        }
        #endregion

        #region Initialization

        /// <summary>
        /// Chains with no tile set and the default tile image and canvas factories.
        /// </summary>
        public GradualBlender(BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<GradualBlender> logger)
            :this(null,brightnessNormalizerFactory, logger)
        {
        }

        public GradualBlender(TileSet tileSet, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<GradualBlender> logger)
            :
            this(tileSet, new TileImageFactory(), new LargeRawImageFactory(), brightnessNormalizerFactory, logger)
        {
        }

        /// <summary>
        /// The imprinter is created before the switches are reset, and every constructor passes
        /// through here.
        /// </summary>
        public GradualBlender(TileSet tileSet, ITileImageFactory tileImageFactory, ILargeImageFactory canvasFactory, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<GradualBlender> logger)
            :base(tileSet, tileImageFactory, canvasFactory, brightnessNormalizerFactory, logger)
        {
            this.MaskImprinter = new MaskImprinter();
            SetSwitchesToDefault();
        }

        /// <summary>
        /// A null canvas factory is passed on, and the existing canvas and its origin are set
        /// afterwards.
        /// </summary>
        public GradualBlender(TileSet tileSet, ITileImageFactory tileImageFactory, ILargeImage existingCanvas, Point canvasOrigin, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<GradualBlender> logger)
            : this(tileSet, tileImageFactory, null, brightnessNormalizerFactory, logger)
        {
            SetCanvas(existingCanvas, canvasOrigin);
        }

        /// <summary>
        /// By default, tiles wider than 4096 pixels are split, blending is smooth and stitching
        /// runs in forward order.
        /// </summary>
        private void SetSwitchesToDefault()
        {
            this.SubTilingEnabled = true;
            this.SubTileSize = 4096;
            this.UseInversedTileStitchOrder = false;
            this.EnableBlending = true;
            this.EnableCropping = true;
            this.SpecificTransitionAreaSize = null;
            this.MinimumTransitionSize = GradualBlender.DefaultMinimumTransitionSize;
        }

        #endregion

        #region Stitching
        protected override TileSetIterator ProcessTileSetGetIterator(params object[] parameters)
        {
            if (UseInversedTileStitchOrder)
            {
                return TileSet.Tiles.GetRowByRowIteratorReversed();
            }

            return TileSet.Tiles.GetRowByRowIterator();
        }

        /// <summary>
        /// Example: with the default 4096, a tile 10000 pixels wide is sub-tiled, while one 4000
        /// wide is stitched whole.
        /// </summary>
        protected override void StitchTileImage(Tile tile, RawImage tileImage, PointF tileStitchPosition)
        {
            if (this.SubTilingEnabled && tileImage.Descriptor.Width > this.SubTileSize)
            {
                StitchItSubTiled(tileImage, tileStitchPosition);
                return;
            }

            StitchImage(tileImage, tileStitchPosition);
        }

        public override String DisplayName
        {
            get { return "Gradual blender"; }
        }

        /// <summary>
        /// Cuts the tile into a grid of at most SubTileSize squares, with smaller pieces at the
        /// right and bottom edges, and offsets each piece's position by its origin in the tile.
        /// Example: 10000x5000 with size 4096 gives widths 4096, 4096, 1808 and heights 4096, 904,
        /// i.e. six pieces.
        /// </summary>
        private void StitchItSubTiled(RawImage tileImage, PointF tileStitchPosition)
        {
            using (RIPL ripl = new RIPL())
            {
                for (int x = 0; x < tileImage.Descriptor.Width; x += this.SubTileSize)
                {
                    for (int y = 0; y < tileImage.Descriptor.Height; y += this.SubTileSize)
                    {

                        PointF stitchPosition = tileStitchPosition;
                        stitchPosition.X += x;
                        stitchPosition.Y += y;

                        int remainingWidth = tileImage.Descriptor.Width - x;
                        int remainingHeight = tileImage.Descriptor.Height - y;

                        int width = Math.Min(SubTileSize, remainingWidth);
                        int height = Math.Min(SubTileSize, remainingHeight);
                        var rect = new Rectangle(x, y, width, height);

                        using (var subTileImage = ripl.Conversions.Copy(tileImage, rect))
                        {
                            StitchImage(subTileImage, stitchPosition);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Regions entirely outside the canvas, or empty after clipping, are skipped. Only the
        /// in-canvas part of the image is blended, and the cropped copy is disposed only when it is
        /// a separate image from the input.
        /// </summary>
        private void StitchImage(RawImage stitchImage, PointF stitchPosition)
        {
            using (ImagePaster paster = new ImagePaster(Canvas))
            {
                if (!paster.IsOutOfCanvasBounds(stitchImage, stitchPosition))
                {
                    Rectangle affectedCanvasArea = paster.AffectedAreaInCanvas(stitchImage, stitchPosition);
                    Rectangle actualRectInCanvas = paster.ActualImagePartBeingPasted(stitchImage, stitchPosition);

                    if (affectedCanvasArea.Width == 0 || affectedCanvasArea.Height == 0
                        || actualRectInCanvas.Width == 0 || actualRectInCanvas.Height == 0)
                        return;

                    using (var canvasData = Canvas.GetImageData(affectedCanvasArea))
                    {
                        RawImage croppedStitchImage = stitchImage;
                        if (paster.IsClipped(stitchImage, stitchPosition))
                        {
                            croppedStitchImage = paster.GetImagePart(stitchImage, actualRectInCanvas);
                        }

                        BlendTileDataIntoCanvasData(canvasData, croppedStitchImage);
                        Canvas.SetImageData(affectedCanvasArea.X, affectedCanvasArea.Y, canvasData);

                        if (!Object.ReferenceEquals(croppedStitchImage, stitchImage))
                        {
                            croppedStitchImage.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The mask is taken before blending so it reflects only what earlier tiles left. The
        /// blended result ends up in canvasData, and the new pixels are marked afterwards so that
        /// later tiles blend against this one.
        /// </summary>
        private void BlendTileDataIntoCanvasData(RawImage canvasData, RawImage tileData)
        {
            RawImage usedPixelsMask = this.MaskImprinter.ExtractUsedPixelsMask(canvasData);

            RawImage blendingMask = GetBlendingMask(usedPixelsMask);
            usedPixelsMask.Dispose();

            MaskBlender maskBlender = new MaskBlender();
            maskBlender.BlendImages(canvasData, tileData, blendingMask);
            blendingMask.Dispose();

            this.MaskImprinter.ImprintUsedPixels(canvasData);
        }

        private RawImage GetBlendingMask(RawImage usedPixelsMask)
        {
            if (EnableBlending)
            {
                return CreateGradualTransitionMask(usedPixelsMask);
            }

            return CreateHardTransitionMask(usedPixelsMask);
        }

        /// <summary>
        /// Produces a binary mask, thinned to the transition size with MinimumTransitionSize as its
        /// lower limit.
        /// </summary>
        private RawImage CreateHardTransitionMask(RawImage binaryMask)
        {
            return new BinaryMaskThinner()
            {
                MinimumSizeWhenThinned = this.MinimumTransitionSize,
                ThinningMode = MaskThinningMode.FixedSizeLowerLimit,
                ThinningSize = GetTransitionAreaSize()
            }.Thin(binaryMask);
        }

        /// <summary>
        /// Uses half of MinimumTransitionSize as its minimum (10 gives 5) and picks sigma
        /// automatically; the ProtectBlack constraint is applied while blurring.
        /// </summary>
        private RawImage CreateGradualTransitionMask(RawImage binaryMask)
        {
            return new GradualMaskThinner()
            {
                AutoSigma = true,
                MinimumSizeWhenThinned = MinimumTransitionSize / 2,
                ThinningAreaSize = GetTransitionAreaSize(),
                ThinningMode = MaskThinningMode.FixedSizeLowerLimit,
                ConstrainBlurringMode = GradualMaskThinner.ConstrainingModeType.ProtectBlack
            }.Thin(binaryMask);
        }

        /// <summary>
        /// Falls back to RecommendedTransitionSize from the tile set's tile size and overlaps when
        /// no specific size is set.
        /// </summary>
        private int GetTransitionAreaSize()
        {
            if (!this.SpecificTransitionAreaSize.HasValue)
            {
                return RecommendedTransitionSize(TileSet.TileSize, TileSet.OverlapX, TileSet.OverlapY);
            }
            else
            {
                return this.SpecificTransitionAreaSize.Value;
            }
        }
        #endregion
    }
}
