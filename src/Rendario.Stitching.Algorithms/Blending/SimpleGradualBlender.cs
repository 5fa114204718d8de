/*
 * Stitches tiles onto the canvas in row-by-row order and softens the seams with each tile's left
 * and top neighbours. For each tile it clones the image. For every overlap with a neighbour, it
 * reads that region back from the canvas, builds a mask with the values 0 and 255, and optionally
 * blurs the mask with a Gaussian whose sigma comes from the transition size. It then mixes canvas
 * and tile pixels into the clone through MaskBlender. The blended clone is clipped to the canvas
 * and written over it, so outside the blended strips the tile's own pixels replace what lay
 * beneath.
 */
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.Blending.Factories;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;
using Maps.Common.LargeImage;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

namespace Rendario.Stitching.Algorithms.Blending
{
    public class SimpleGradualBlender : BaseTileSetBlender
    {
        public const int DefaultMinimumTransitionSize = 10;

        [Category("Performance")]
        [Description("Size for subdividing tiles (if enabled)")]
        public int SubTileSize { get; set; }


        [Category("Performance")]
        [Description("If true, tiles will be broken down into 'subtiles'; purpose is for memory reasons ")]
        public bool SubTilingEnabled { get; set; }


        [Category("Behavior")]
        [Description("Switch to enable or disable smooth blending (if false the transistions will be 'hard')")]
        public bool EnableBlending { get; set; }


        [Category("Behavior")]
        [Description("If set, the number of pixels used to transition one image into its neighbor; if not set it's automatically determined")]
        public int? SpecificTransitionAreaSize { get; set; }

        /// <summary>
        /// Half the smaller overlap, in pixels. For a 1000x800 tile with 10% overlap on both axes:
        /// min(0.1*1000/2, 0.1*800/2) = min(50, 40) = 40.
        /// </summary>
        public static int RecommendedTransitionSize(Size tileSize, double overlapX, double overlapY)
        {
            return (int)Math.Min(overlapX * tileSize.Width / 2, overlapY * tileSize.Height / 2);
        }

        [Category("Behavior")]
        [Description("Minimum number of pixels used to transition one image into its neighbor")]
        public int MinimumTransitionSize { get; set; }

        public SimpleGradualBlender(BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<SimpleGradualBlender> logger) : this(null, brightnessNormalizerFactory, logger) { }

        public SimpleGradualBlender(TileSet tileSet, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<SimpleGradualBlender> logger) : this(tileSet, new TileImageFactory(), new LargeRawImageFactory(), brightnessNormalizerFactory, logger) { }

        public SimpleGradualBlender(TileSet tileSet, ITileImageFactory tileImageFactory, ILargeImageFactory canvasFactory, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<SimpleGradualBlender> logger) : base(tileSet, tileImageFactory, canvasFactory, brightnessNormalizerFactory, logger)
        {
            SetSwitchesToDefault();
        }

        /// <summary>
        /// The canvas factory is passed as null because the given canvas is set immediately
        /// afterwards.
        /// </summary>
        public SimpleGradualBlender(TileSet tileSet, ITileImageFactory tileImageFactory, ILargeImage existingCanvas, Point canvasOrigin, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<SimpleGradualBlender> logger) : this(tileSet, tileImageFactory, null, brightnessNormalizerFactory, logger)
        {
            SetCanvas(existingCanvas, canvasOrigin);
        }

        private void SetSwitchesToDefault()
        {
            // Defaults turn blending and cropping on, use automatic transition sizing with a floor
            // of 10 pixels, and enable subtiling at 4096 pixels.
            SubTilingEnabled = true;
            SubTileSize = 4096;
            EnableBlending = true;
            EnableCropping = true;
            SpecificTransitionAreaSize = null;
            MinimumTransitionSize = DefaultMinimumTransitionSize;
        }

        protected override TileSetIterator ProcessTileSetGetIterator(params object[] parameters)
        {
            return TileSet.Tiles.GetRowByRowIterator();
        }
        protected override void StitchTileImage(Tile tile, RawImage tileImage, PointF tileStitchPosition)
        {
            StitchImage(tile, tileImage, tileStitchPosition);
        }

        public override string DisplayName => "Simple Gradual Blender";


        private void StitchImage(Tile tile, RawImage stitchImage, PointF stitchPosition)
        {
            using (ImagePaster imagePaster = new ImagePaster(Canvas))
            {
                // A tile lying entirely outside the canvas is skipped; nothing is cloned or
                // written for it.
                if (!imagePaster.IsOutOfCanvasBounds(stitchImage, stitchPosition))
                {
                    RawImage blendedTile = CreateBlendedTile(stitchImage, stitchPosition, tile);

                    // Both rectangles describe the visible part of the tile: areaInCanvas is where
                    // it lands on the canvas, and imagePart is the same part in tile coordinates.
                    Rectangle areaInCanvas = imagePaster.AffectedAreaInCanvas(blendedTile, stitchPosition);
                    Rectangle imagePart = imagePaster.ActualImagePartBeingPasted(blendedTile, stitchPosition);
                    RawImage blendedTileImage = blendedTile;

                    // When only part of the tile fits, the visible part is copied out and the full
                    // blended clone is freed. That leaves exactly one image to dispose below.
                    if (imagePaster.IsClipped(blendedTile, stitchPosition))
                    {
                        blendedTileImage = imagePaster.GetImagePart(blendedTile, imagePart);
                        blendedTile.Dispose();
                    }
                    Canvas.SetImageData(areaInCanvas.X, areaInCanvas.Y, blendedTileImage);

                    blendedTileImage.Dispose();
                }
            }
        }

        private RawImage CreateBlendedTile(RawImage stitchImage, PointF stitchPosition, Tile tile)
        {
            // Blending writes into a read-write clone, so the image passed in is not altered. Left
            // is blended before top, so the top pass works on pixels already mixed with the left
            // neighbour, and the top-left corner receives both passes.
            RawImage blendedTile = stitchImage.Clone(RawImage.Access.READWRITE);
            if (TileSet.HasNeighbor(tile, AdjacentPosition.Left))
            {
                BlendTransitionIntoTile(stitchPosition, tile, AdjacentPosition.Left, blendedTile);
            }
            if (TileSet.HasNeighbor(tile, AdjacentPosition.Top))
            {
                BlendTransitionIntoTile(stitchPosition, tile, AdjacentPosition.Top, blendedTile);
            }
            return blendedTile;
        }

        private void BlendTransitionIntoTile(PointF stitchPosition, Tile tile, AdjacentPosition transitionPosition, RawImage tileImage)
        {
            using (ImagePaster imagePaster = new ImagePaster(Canvas))
            {
                // Null means the two paste rectangles do not intersect, for example when the
                // tiles' positions leave a gap. The tile then keeps its own pixels there.
                OverlappedArea overlappedArea = GetOverlappedArea(tile, stitchPosition, transitionPosition);
                if (overlappedArea != null)
                {
                    Rectangle areaInCanvas = imagePaster.AffectedAreaInCanvas(overlappedArea.AreaInCanvasFrame);
                    Rectangle imagePart = imagePaster.ActualImagePartBeingPasted(overlappedArea.AreaInCanvasFrame);
                    // An overlap lying outside the canvas clips to an empty rectangle. Returning
                    // here avoids building zero-sized masks and images.
                    if (areaInCanvas.Width == 0 || areaInCanvas.Height == 0 || imagePart.Width == 0 || imagePart.Height == 0)
                    {
                        return;
                    }
                    // imagePart is relative to the overlap rectangle; adding the overlap's offset
                    // within the tile converts it to tile coordinates. Example: a 1000x800 tile at
                    // (900,0) with a 1000x800 left neighbour at (0,0) overlaps at (900,0,100,800)
                    // on the canvas and at (0,0,100,800) in the tile.
                    imagePart.Location = PointMath.Add(imagePart.Location, overlappedArea.AreaInTileFrame.Location);

                    // The mask spans the whole clipped overlap, not GetTransitionAreaSize; that
                    // size only sets the blur width.
                    RawImage mask = CreateBinaryTransitionMask(areaInCanvas.Size, transitionPosition);
                    if (EnableBlending)
                    {
                        ToGradualTransitionMask(mask);
                    }

                    // The pixels read here are the neighbour's, as already stitched onto the
                    // canvas.
                    RawImage canvasImagePart = Canvas.GetImageData(areaInCanvas);
                    RawImage tileImagePart = ImageCutter.GetImagePart(tileImage, imagePart);

                    MaskBlender blender = new MaskBlender();
                    // The mixed result is read from tileImagePart, which is then pasted back into
                    // the tile clone at the overlap's position.
                    blender.BlendImages(tileImagePart, canvasImagePart, mask);

                    ImagePaster.PasteInto(tileImage, tileImagePart, imagePart.Location);

                    canvasImagePart.Dispose();
                    tileImagePart.Dispose();
                    mask.Dispose();
                }
            }
        }

        /// <summary>
        /// Right and Bottom make the same call with 0 and 255 swapped. Any other position, such as
        /// a corner, throws NotSupportedException.
        /// </summary>
        private RawImage CreateBinaryTransitionMask(Size transitionAreaSize, AdjacentPosition transitionPosition)
        {
            RawImage leftTransitionMask;
            switch (transitionPosition)
            {
                case AdjacentPosition.Left:
                    leftTransitionMask = CreateBinaryMaskLeft(transitionAreaSize);
                    break;
                case AdjacentPosition.Right:
                    leftTransitionMask = CreateBinaryMaskRight(transitionAreaSize);
                    break;
                case AdjacentPosition.Top:
                    leftTransitionMask = CreateBinaryMaskTop(transitionAreaSize);
                    break;
                case AdjacentPosition.Bottom:
                    leftTransitionMask = CreateBinaryMaskBottom(transitionAreaSize);
                    break;
                default:
                    throw new NotSupportedException("Unsupported transition position");
            }

            return leftTransitionMask;
        }

        private RawImage CreateBinaryMaskLeft(Size maskSize)
        {
            BinaryMaskCreator maskCreator = new BinaryMaskCreator();
            return maskCreator.CreateHalfStepMask(maskSize.Width, maskSize.Height, MaskDirection.Horizontal, 0, 255);
        }

        private RawImage CreateBinaryMaskRight(Size maskSize)
        {
            BinaryMaskCreator maskCreator = new BinaryMaskCreator();
            return maskCreator.CreateHalfStepMask(maskSize.Width, maskSize.Height, MaskDirection.Horizontal, 255, 0);
        }

        private RawImage CreateBinaryMaskTop(Size maskSize)
        {
            BinaryMaskCreator maskCreator = new BinaryMaskCreator();
            return maskCreator.CreateHalfStepMask(maskSize.Width, maskSize.Height, MaskDirection.Vertical, 0, 255);
        }

        private RawImage CreateBinaryMaskBottom(Size maskSize)
        {
            BinaryMaskCreator maskCreator = new BinaryMaskCreator();
            return maskCreator.CreateHalfStepMask(maskSize.Width, maskSize.Height, MaskDirection.Vertical, 255, 0);
        }

        private void ToGradualTransitionMask(RawImage leftTransitionMask)
        {
            MaskFilters filters = new MaskFilters();
            filters.GaussInPlace(leftTransitionMask, GetSigma());
            filters.Dispose();
        }

        private int GetSigma()
        {
            // Sigma is a sixth of the transition size, raised to at least 1. A size of 40 gives 6,
            // and the default floor of 10 gives 1. A specific size of 5 also ends at 1, because
            // integer division yields 0 before the clamp.
            int sigma = GetTransitionAreaSize() / 6;
            if (sigma == 0)
            {
                sigma = 1;
            }
            return sigma;
        }

        private int GetTransitionAreaSize()
        {
            // A specific size is used as given, without the MinimumTransitionSize floor. Otherwise
            // the recommended size is raised to at least that floor.
            if (!SpecificTransitionAreaSize.HasValue)
            {
                return Math.Max(RecommendedTransitionSize(TileSet.TileSize, TileSet.OverlapX, TileSet.OverlapY), MinimumTransitionSize);
            }
            else
            {
                return SpecificTransitionAreaSize.Value;
            }
        }

        /// <summary>
        /// Both tiles are snapped to integer paste rectangles at their stitch positions. Their
        /// intersection is then expressed in canvas, tile and neighbour coordinates.
        /// </summary>
        private OverlappedArea GetOverlappedArea(Tile tile, PointF stitchPosition, AdjacentPosition neighbor)
        {
            Tile neighborTile = TileSet.GetNeighbor(tile, neighbor);
            PointF neighborPosition = GetStitchPosition(neighborTile);
            Rectangle tilePasteRect = ImagePaster.ToIntegerPasteRectangle(stitchPosition, tile.ImageSize);
            Rectangle neighborPasteRect = ImagePaster.ToIntegerPasteRectangle(neighborPosition, neighborTile.ImageSize);
            if (!tilePasteRect.IntersectsWith(neighborPasteRect))
            {
                return null;
            }
            else
            {
                OverlappedArea overlappedArea = new OverlappedArea();
                Rectangle intersection = Rectangle.Intersect(tilePasteRect, neighborPasteRect);
                overlappedArea.AreaInCanvasFrame = intersection;
                overlappedArea.AreaInTileFrame = new Rectangle(PointMath.Subtract(intersection.Location, tilePasteRect.Location), intersection.Size);
                overlappedArea.AreaInNeighborFrame = new Rectangle(PointMath.Subtract(intersection.Location, neighborPasteRect.Location), intersection.Size);
                return overlappedArea;
            }
        }

        /// <summary>
        /// Width, Height and Size all come from the canvas-frame rectangle, and the three
        /// rectangles share one size by construction.
        /// </summary>
        private class OverlappedArea
        {
            public Size Size => new Size(Width, Height);

            public int Width => AreaInCanvasFrame.Width;

            public int Height => AreaInCanvasFrame.Height;
            public Rectangle AreaInTileFrame { get; set; }
            public Rectangle AreaInNeighborFrame { get; set; }
            public Rectangle AreaInCanvasFrame { get; set; }
        }
    }
}
