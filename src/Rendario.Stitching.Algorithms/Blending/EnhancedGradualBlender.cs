/*
 * Pastes each tile of a tile set onto a shared canvas, one row after another, and blends the
 * tile's edges into pixels already written there by its top and left neighbors and, optionally, by
 * its top-left and top-right neighbors. For each tile a clone of its image is blended region by
 * region. Each neighbor whose canvas rectangle intersects the tile's gets a mask over that
 * overlap, flipped when the neighbor lies on the unexpected side and optionally softened by a
 * Gaussian blur, and the mask mixes canvas pixels into the clone. The blended clone is then
 * clipped to the canvas and written back. The paster and mask creator are recreated for each tile
 * and read by the helper methods, so StitchImage must set them up before any blending step runs.
 */
using Rendario.Imaging;
using static Rendario.Imaging.RIPL;
using Rendario.Stitching.Algorithms.Blending.Factories;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;
using Maps.Common.LargeImage;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Drawing;

namespace Rendario.Stitching.Algorithms.Blending
{
    /// <summary>
    /// Blends each tile only against neighbors that were already stitched, by reading their pixels
    /// back from the canvas rather than from their images.
    /// </summary>
    public class EnhancedGradualBlender: BaseTileSetBlender
    {
        #region Constants

        /// <summary>
        /// Assigned to MinimumTransitionSize by SetSwitchesToDefault, so the floor for the
        /// anti-artifact corner size starts at 10 pixels.
        /// </summary>
        public const int DefaultMinimumTransitionSize = 10;

        #endregion

        #region Performance Switches Properties

        [Category("Behavior")]
        [Description("Switch to enable or disable smooth blending (if false the transistions will be 'hard')")]
        public bool EnableBlending
        {
            get;
            set;
        }

        [Category("Behavior")]
        [Description("Switch to enable or disable reduction of corner artifacts (at cost of little bit of speed)")]
        public bool EnableArtifactReduction
        {
            get;
            set;
        }

        [Category("Behavior")]
        [Description("Include diagonal neighbor tiles (better results at cost of some speed)")]
        public bool EnableCornerTilesBlending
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
        /// Returns half the overlap in pixels along whichever axis overlaps less, truncated by the
        /// int cast. Example: 1000x800 tiles with overlapX 0.1 and overlapY 0.2 give min(50, 80) =
        /// 50.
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
        #endregion

        #region Initialization

        /// <summary>
        /// Chains with no tile set and no custom canvas size, using the default tile image and
        /// canvas factories.
        /// </summary>
        public EnhancedGradualBlender(BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<EnhancedGradualBlender> logger)
            : this(null, null, brightnessNormalizerFactory, logger)
        {
        }

        public EnhancedGradualBlender(Size? customCanvasSize, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<EnhancedGradualBlender> logger)
            : this(null, customCanvasSize, brightnessNormalizerFactory, logger)
        {
        }

        public EnhancedGradualBlender(TileSet tileSet, Size? customCanvasSize, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<EnhancedGradualBlender> logger)
            : this(tileSet, customCanvasSize, new TileImageFactory(), new LargeRawImageFactory(), brightnessNormalizerFactory, logger)
        {
        }

        /// <summary>
        /// Every constructor ends up here, so the behavior switches are always reset to their
        /// defaults after the base is set up.
        /// </summary>
        public EnhancedGradualBlender(TileSet tileSet, Size? customCanvasSize, ITileImageFactory tileImageFactory, ILargeImageFactory canvasFactory, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<EnhancedGradualBlender> logger)
            : base(tileSet, tileImageFactory, canvasFactory, customCanvasSize, brightnessNormalizerFactory, logger)
        {
            SetSwitchesToDefault();
        }

        /// <summary>
        /// Passes a null canvas factory and then sets the supplied canvas and its origin, so tiles
        /// are stitched into an existing image.
        /// </summary>
        public EnhancedGradualBlender(TileSet tileSet, Size? customCanvasSize, ITileImageFactory tileImageFactory, ILargeImage existingCanvas, Point canvasOrigin, BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<EnhancedGradualBlender> logger)
            : this(tileSet, customCanvasSize, tileImageFactory, null, brightnessNormalizerFactory, logger)
        {
            SetCanvas(existingCanvas, canvasOrigin);
        }

        /// <summary>
        /// Also turns on EnableCropping, a base-class switch.
        /// </summary>
        private void SetSwitchesToDefault()
        {
            this.EnableBlending = true;
            this.EnableCropping = true;
            this.EnableArtifactReduction = true;
            this.EnableCornerTilesBlending = true;
            this.SpecificTransitionAreaSize = null;
            this.MinimumTransitionSize = EnhancedGradualBlender.DefaultMinimumTransitionSize;
        }

        #endregion

        #region Stitching
        /// <summary>
        /// Row-by-row order is what the blending here relies on to find top and left neighbors'
        /// pixels already on the canvas.
        /// </summary>
        protected override TileSetIterator ProcessTileSetGetIterator(params object[] parameters)
        {
            return TileSet.Tiles.GetRowByRowIterator();
        }

        /// <summary>
        /// Delegates to StitchImage, which needs the Tile itself to look up its neighbors in the
        /// tile set.
        /// </summary>
        protected override void StitchTileImage(Tile tile, RawImage tileImage, PointF tileStitchPosition)
        {
            StitchImage(tile, tileImage, tileStitchPosition);
        }

        public override String DisplayName
        {
            get { return "Enhanced Gradual Blender"; }
        }

        /// <summary>
        /// Replaced on every StitchImage call; the binary mask methods also overwrite its corner
        /// size before building each mask.
        /// </summary>
        private ReducedArtifactMaskCreator MaskCreator { get; set; }

        /// <summary>
        /// Bound to the current Canvas, created at the start of each StitchImage call and disposed
        /// at its end; GetBlendingArea and BlendIntoTile read it.
        /// </summary>
        private ImagePaster Paster { get; set; }

        /// <summary>
        /// Order matters: the paster and mask creator must exist before CreateBlendedTile, which
        /// uses both to compute overlaps and masks.
        /// </summary>
        private void StitchImage(Tile tile, RawImage stitchImage, PointF stitchPosition)
        {
            InitPaster();
            InitMaskCreator();

            // A tile lying entirely outside the canvas is skipped, but the paster is still
            // disposed below.
            if (!Paster.IsOutOfCanvasBounds(stitchImage, stitchPosition))
            {
                var blendedTileImage = CreateBlendedTile(stitchImage, stitchPosition, tile);
                // Both rectangles are taken from the blended clone, which has the same size as the
                // source image.
                Rectangle affectedCanvasArea = Paster.AffectedAreaInCanvas(blendedTileImage, stitchPosition);
                Rectangle actualRectInCanvas = Paster.ActualImagePartBeingPasted(blendedTileImage, stitchPosition);

                RawImage croppedTileImage = blendedTileImage;
                // When only part of the tile falls inside the canvas, just that part is written;
                // the full blended image is disposed once the cropped copy replaces it.
                if (Paster.IsClipped(blendedTileImage, stitchPosition))
                {
                    croppedTileImage = Paster.GetImagePart(blendedTileImage, actualRectInCanvas);
                    blendedTileImage.Dispose();
                }

                Canvas.SetImageData(affectedCanvasArea.X, affectedCanvasArea.Y, croppedTileImage);
                croppedTileImage.Dispose();
            }
            Paster.Dispose();
        }

        /// <summary>
        /// The corner size set here is derived from the transition size; the triangular corner
        /// shape stays fixed for the whole tile.
        /// </summary>
        private void InitMaskCreator()
        {
            this.MaskCreator = new ReducedArtifactMaskCreator();
            MaskCreator.AntiArtifactCornerSize = GetAntiArtifactCornerSize();
            MaskCreator.AntiArtifactCornerShape = ReducedArtifactMaskCreator.CornerShape.Triangular;
        }

        private void InitPaster()
        {
            this.Paster = new ImagePaster(Canvas);
        }

        /// <summary>
        /// Works on a clone so the source tile image is left untouched. Each step reads canvas
        /// pixels and rewrites part of the clone, and every later step starts from the pixels left
        /// by earlier ones, so wherever overlaps coincide the top transition is applied last.
        /// </summary>
        private RawImage CreateBlendedTile(RawImage stitchImage, PointF stitchPosition, Tile tile)
        {
            RawImage blendedTileImage = stitchImage.Clone();

            BlendTopLeftTransitionIfRequired(tile, stitchPosition, blendedTileImage);
            BlendTopRightTransitionIfRequired(tile, stitchPosition, blendedTileImage);
            BlendLeftTransitionIfRequired(tile, stitchPosition, blendedTileImage);
            BlendTopTransitionIfRequired(tile, stitchPosition, blendedTileImage);

            return blendedTileImage;
        }

        private void BlendTopTransitionIfRequired(Tile tile, PointF stitchPosition, RawImage blendedTileImage)
        {
            if (TileSet.HasNeighbor(tile, AdjacentPosition.Top))
            {
                BlendTopTransitionIntoTile(stitchPosition, tile, blendedTileImage);
            }
        }

        private void BlendLeftTransitionIfRequired(Tile tile, PointF stitchPosition, RawImage blendedTileImage)
        {
            if (TileSet.HasNeighbor(tile, AdjacentPosition.Left))
            {
                BlendLeftTransitionIntoTile(stitchPosition, tile, blendedTileImage);
            }
        }

        /// <summary>
        /// Diagonal steps run only when EnableCornerTilesBlending is on and the tile set reports
        /// that neighbor.
        /// </summary>
        private void BlendTopRightTransitionIfRequired(Tile tile, PointF stitchPosition, RawImage blendedTileImage)
        {
            if (EnableCornerTilesBlending && TileSet.HasNeighbor(tile, AdjacentPosition.TopRight))
            {
                BlendTopRightTransitionIntoTile(stitchPosition, tile, blendedTileImage);
            }
        }

        private void BlendTopLeftTransitionIfRequired(Tile tile, PointF stitchPosition, RawImage blendedTileImage)
        {
            if (EnableCornerTilesBlending && TileSet.HasNeighbor(tile, AdjacentPosition.TopLeft))
            {
                BlendTopLeftTransitionIntoTile(stitchPosition, tile, blendedTileImage);
            }
        }

        /// <summary>
        /// Rectangles that do not intersect on the canvas leave the tile unchanged; the mask is
        /// disposed once it has been applied.
        /// </summary>
        private void BlendLeftTransitionIntoTile(PointF stitchPosition, Tile tile, RawImage tileImage)
        {
            CanvasBlendingArea blendingArea = GetBlendingArea(tile, stitchPosition, AdjacentPosition.Left);

            if (blendingArea.NeedsBlending)
            {
                var maskInOverlap = GetBlendingMaskLeft(blendingArea);
                BlendIntoTile(blendingArea, tileImage, maskInOverlap);
                maskInOverlap.Dispose();
            }
        }

        private void BlendTopTransitionIntoTile(PointF stitchPosition, Tile tile, RawImage tileImage)
        {
            CanvasBlendingArea blendingArea = GetBlendingArea(tile, stitchPosition, AdjacentPosition.Top);

            if (blendingArea.NeedsBlending)
            {
                var maskInOverlap = GetBlendingMaskTop(blendingArea);
                BlendIntoTile(blendingArea, tileImage, maskInOverlap);
                maskInOverlap.Dispose();
            }
        }

        private void BlendTopLeftTransitionIntoTile(PointF stitchPosition, Tile tile, RawImage tileImage)
        {
            CanvasBlendingArea blendingArea = GetBlendingArea(tile, stitchPosition, AdjacentPosition.TopLeft);

            if (blendingArea.NeedsBlending)
            {
                var maskInOverlap = GetBlendingMaskTopLeft(blendingArea);
                BlendIntoTile(blendingArea, tileImage, maskInOverlap);
                maskInOverlap.Dispose();
            }
        }

        private void BlendTopRightTransitionIntoTile(PointF stitchPosition, Tile tile, RawImage tileImage)
        {
            CanvasBlendingArea blendingArea = GetBlendingArea(tile, stitchPosition, AdjacentPosition.TopRight);

            if (blendingArea.NeedsBlending)
            {
                var maskInOverlap = GetBlendingMaskTopRight(blendingArea);
                BlendIntoTile(blendingArea, tileImage, maskInOverlap);
                maskInOverlap.Dispose();
            }
        }

        /// <summary>
        /// The binary mask is built as if the neighbor lay to the left; if its canvas rectangle is
        /// not actually left of the tile, the mask is mirrored. The flip comes before the blur, so
        /// the blur works on the mask in its final orientation.
        /// </summary>
        private RawImage GetBlendingMaskLeft(CanvasBlendingArea blendingArea)
        {
            var binaryMask = GetBinaryBlendingMaskLeft(blendingArea);

            if (!blendingArea.AreTilesCorrectlyPositioned)
            {
                FlipHorizontally(ref binaryMask);
            }

            if (EnableBlending)
            {
                ToGradualBlendingMask(binaryMask);
            }

            return binaryMask;
        }

        /// <summary>
        /// Same as the left mask but along the vertical axis: mirrored when the neighbor is not
        /// above the tile.
        /// </summary>
        private RawImage GetBlendingMaskTop(CanvasBlendingArea blendingArea)
        {
            var binaryMask = GetBinaryBlendingMaskTop(blendingArea);

            if (!blendingArea.AreTilesCorrectlyPositioned)
            {
                FlipVertically(ref binaryMask);
            }

            if (EnableBlending)
            {
                ToGradualBlendingMask(binaryMask);
            }

            return binaryMask;
        }

        /// <summary>
        /// Each axis is flipped independently. For example, a neighbor above the tile but at the
        /// same X fails the position check, yet it is neither rightwards nor downwards, so neither
        /// flip applies.
        /// </summary>
        private RawImage GetBlendingMaskTopLeft(CanvasBlendingArea blendingArea)
        {
            var binaryMask = GetBinaryBlendingMaskTopLeft(blendingArea);

            if (!blendingArea.AreTilesCorrectlyPositioned)
            {
                if (blendingArea.IsNeighborRightwardsPositioned)
                {
                    FlipHorizontally(ref binaryMask);
                }

                if (blendingArea.IsNeighborDownwardsPositioned)
                {
                    FlipVertically(ref binaryMask);
                }
            }

            if (EnableBlending)
            {
                ToGradualBlendingMask(binaryMask);
            }

            return binaryMask;
        }

        /// <summary>
        /// Mirror image of the top-left case: a horizontal flip applies when the neighbor is to the
        /// left, a vertical one when it is below.
        /// </summary>
        private RawImage GetBlendingMaskTopRight(CanvasBlendingArea blendingArea)
        {
            var binaryMask = GetBinaryBlendingMaskTopRight(blendingArea);

            if (!blendingArea.AreTilesCorrectlyPositioned)
            {
                if (blendingArea.IsNeighborLeftwardsPositioned)
                {
                    FlipHorizontally(ref binaryMask);
                }

                if (blendingArea.IsNeighborDownwardsPositioned)
                {
                    FlipVertically(ref binaryMask);
                }
            }

            if (EnableBlending)
            {
                ToGradualBlendingMask(binaryMask);
            }

            return binaryMask;
        }

        /// <summary>
        /// Replaces the caller's mask through ref and disposes the old one, so callers must not
        /// keep the previous reference.
        /// </summary>
        private void FlipHorizontally(ref RawImage mask)
        {
            MaskFilters maskFilters = new MaskFilters();
            var flippedMask = maskFilters.FlipHorizontally(mask);
            mask.Dispose();
            mask = flippedMask;
            maskFilters.Dispose();
        }

        private void FlipVertically(ref RawImage mask)
        {
            MaskFilters maskFilters = new MaskFilters();
            var flippedMask = maskFilters.FlipVertically(mask);
            mask.Dispose();
            mask = flippedMask;
            maskFilters.Dispose();
        }

        /// <summary>
        /// Blurs the mask in place, turning its binary edge into a ramp whose width follows
        /// GetSigma. It is used for all four directions despite the parameter name.
        /// </summary>
        private void ToGradualBlendingMask(RawImage leftTransitionMask)
        {
            MaskFilters maskFilters = new MaskFilters();
            maskFilters.GaussInPlace(leftTransitionMask, GetSigma());
            maskFilters.Dispose();
        }

        /// <summary>
        /// Callers check HasNeighbor first, because the neighbor is dereferenced without a null
        /// check. Both rectangles come from the same paster, so they share canvas coordinates; the
        /// "top" names hold whichever neighbor was requested.
        /// </summary>
        private CanvasBlendingArea GetBlendingArea(Tile tile, PointF stitchPosition, AdjacentPosition neighborTilePositioning)
        {
            Tile topNeighborTile = TileSet.GetNeighbor(tile, neighborTilePositioning);
            var topNeighborPosition = GetStitchPosition(topNeighborTile);
            Rectangle topNeighborCanvasRect = Paster.GetImageRectangle(topNeighborTile.ImageSize, topNeighborPosition);
            return new CanvasBlendingArea(Paster.GetImageRectangle(tile.ImageSize, stitchPosition), topNeighborCanvasRect, neighborTilePositioning);
        }

        /// <summary>
        /// The corner size is overwritten here with half the overlap width, e.g. an overlap 80
        /// pixels wide gives 40, in place of the value set in InitMaskCreator.
        /// </summary>
        private RawImage GetBinaryBlendingMaskLeft(CanvasBlendingArea blendingArea)
        {
            AdjacentPosition[] antiArtifactCorners = null;
            if (EnableArtifactReduction)
            {
                antiArtifactCorners = GetAntiAliasCornersForLeftNeighbor(blendingArea);
            }

            MaskCreator.AntiArtifactCornerSize = blendingArea.Overlap.Width / 2;
            return MaskCreator.CreateLeftMask(blendingArea.Overlap.Size, antiArtifactCorners);
        }

        /// <summary>
        /// Same as the left case, but the corner size becomes half the overlap height.
        /// </summary>
        private RawImage GetBinaryBlendingMaskTop(CanvasBlendingArea blendingArea)
        {
            AdjacentPosition[] antiArtifactCorners = null;
            if (EnableArtifactReduction)
            {
                antiArtifactCorners = GetAntiAliasCornersForTopNeighbor(blendingArea);
            }

            MaskCreator.AntiArtifactCornerSize = blendingArea.Overlap.Height / 2;
            return MaskCreator.CreateTopMask(blendingArea.Overlap.Size, antiArtifactCorners);
        }

        /// <summary>
        /// Diagonal masks cover just the overlap and take no anti-artifact corner list.
        /// </summary>
        private RawImage GetBinaryBlendingMaskTopLeft(CanvasBlendingArea blendingArea)
        {
            return MaskCreator.CreateCornerMask(blendingArea.Overlap.Size, AdjacentPosition.TopLeft);
        }

        private RawImage GetBinaryBlendingMaskTopRight(CanvasBlendingArea blendingArea)
        {
            return MaskCreator.CreateCornerMask(blendingArea.Overlap.Size, AdjacentPosition.TopRight);
        }

        /// <summary>
        /// The corner pair follows the neighbor's vertical offset: above gives top-right and
        /// bottom-left, below gives top-left and bottom-right, and an exactly level neighbor
        /// requests none.
        /// </summary>
        private AdjacentPosition[] GetAntiAliasCornersForLeftNeighbor(CanvasBlendingArea blendingArea)
        {
            AdjacentPosition[] antiArtifactCorners;
            if (blendingArea.IsNeighborUpwardsPositioned)
            {
                antiArtifactCorners = new AdjacentPosition[] { AdjacentPosition.TopRight, AdjacentPosition.BottomLeft };
            }
            else if (blendingArea.IsNeighborDownwardsPositioned)
            {
                antiArtifactCorners = new AdjacentPosition[] { AdjacentPosition.TopLeft, AdjacentPosition.BottomRight };
            }
            else
            {
                antiArtifactCorners = null;
            }

            return antiArtifactCorners;
        }

        /// <summary>
        /// The pair follows the horizontal offset: to the right gives top-left and bottom-right, to
        /// the left gives bottom-left and top-right, and an aligned neighbor requests none.
        /// </summary>
        private AdjacentPosition[] GetAntiAliasCornersForTopNeighbor(CanvasBlendingArea blendingArea)
        {
            AdjacentPosition[] antiArtifactCorners;
            if (blendingArea.IsNeighborRightwardsPositioned)
            {
                antiArtifactCorners = new AdjacentPosition[] { AdjacentPosition.TopLeft, AdjacentPosition.BottomRight };
            }
            else if (blendingArea.IsNeighborLeftwardsPositioned)
            {
                antiArtifactCorners = new AdjacentPosition[] { AdjacentPosition.BottomLeft, AdjacentPosition.TopRight };
            }
            else
            {
                antiArtifactCorners = null;
            }

            return antiArtifactCorners;
        }

        /// <summary>
        /// Half the transition size with MinimumTransitionSize as a floor. Example: a transition of
        /// 50 gives max(25, 10) = 25, and a transition of 12 gives max(6, 10) = 10.
        /// </summary>
        private int GetAntiArtifactCornerSize()
        {
            return Math.Max(GetTransitionAreaSize() / 2, MinimumTransitionSize);
        }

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

        /// <summary>
        /// Sigma is one sixth of the transition size, by integer division, and never below 1.
        /// Example: 50 gives 8, while 5 gives 0, which is raised to 1.
        /// </summary>
        private int GetSigma()
        {
            int sigma = GetTransitionAreaSize() / 6;

            if (sigma == 0)
            {
                sigma = 1;
            }

            return sigma;
        }

        #endregion

        #region CanvasBlendingArea
        /// <summary>
        /// Holds the tile's and one neighbor's canvas rectangles together with the direction the
        /// tile set says the neighbor lies in; overlap and intersection are computed once in the
        /// constructor.
        /// </summary>
        private class CanvasBlendingArea
        {
            public Rectangle Tile { get; private set; }

            public Rectangle Neighbor { get; private set; }

            public AdjacentPosition NeighborPositioning { get; private set; }

            public bool NeedsBlending { get; private set; }

            public Rectangle Overlap { get; private set; }

            /// <summary>
            /// Checks only the axes that the expected direction names; an axis without an expected
            /// direction stays true. The comparisons are strict, so a neighbor sharing the tile's X
            /// or Y counts as not positioned on that axis.
            /// </summary>
            public bool AreTilesCorrectlyPositioned
            {
                get
                {
                    var correctlyPositionedX = true;
                    var correctlyPositionedY = true;

                    if (NeighborPositioning.IsLeftwards())
                    {
                        correctlyPositionedX = IsNeighborLeftwardsPositioned;
                    }

                    if (NeighborPositioning.IsRightwards())
                    {
                        correctlyPositionedX = IsNeighborRightwardsPositioned;
                    }

                    if (NeighborPositioning.IsUpwards())
                    {
                        correctlyPositionedY = IsNeighborUpwardsPositioned;
                    }

                    if (NeighborPositioning.IsDownwards())
                    {
                        correctlyPositionedY = IsNeighborDownwardsPositioned;
                    }

                    return correctlyPositionedX && correctlyPositionedY;
                }
            }

            public bool IsNeighborUpwardsPositioned
            {
                get { return Neighbor.Y < Tile.Y; }
            }

            public bool IsNeighborDownwardsPositioned
            {
                get { return Neighbor.Y > Tile.Y; }
            }

            public bool IsNeighborLeftwardsPositioned
            {
                get { return Neighbor.X < Tile.X; }
            }

            public bool IsNeighborRightwardsPositioned
            {
                get { return Neighbor.X > Tile.X; }
            }

            public CanvasBlendingArea(Rectangle tile, Rectangle neighbor, AdjacentPosition neighborPositioning)
            {
                Tile = tile;
                Neighbor = neighbor;
                NeighborPositioning = neighborPositioning;

                // Rectangle.IntersectsWith is false for rectangles that only touch, and
                // Rectangle.Intersect then yields an empty rectangle, so no mask is built.
                NeedsBlending = tile.IntersectsWith(neighbor);
                Overlap = Rectangle.Intersect(tile, neighbor);
            }
        }
        #endregion

        #region BlendIntoTile

        /// <summary>
        /// The overlap is clipped to the canvas and translated into tile-local and mask-local
        /// coordinates. Canvas pixels there are blended with the tile through the mask, and the
        /// result, held in canvasData, is pasted back into the tile clone. The canvas itself is
        /// written only later, in StitchImage.
        /// </summary>
        private void BlendIntoTile(CanvasBlendingArea blendingArea, RawImage tileImage, RawImage maskInOverlap)
        {
            Rectangle actualRectInCanvas = Paster.AffectedAreaInCanvas(blendingArea.Overlap);

            // An overlap lying entirely off the canvas yields an empty rectangle, so there is
            // nothing to blend.
            if (actualRectInCanvas.Width == 0 || actualRectInCanvas.Height == 0)
                return;

            Rectangle relevantAreaOfTile = GetRelevantAreaOfTile(blendingArea, actualRectInCanvas);
            Rectangle relevantAreaOfMask = GetRelevantAreaOfMask(blendingArea, actualRectInCanvas);

            if (relevantAreaOfTile.Width == 0 || relevantAreaOfTile.Height == 0
                || relevantAreaOfMask.Width == 0 || relevantAreaOfMask.Height == 0)
                return;

            var canvasData = Canvas.GetImageData(actualRectInCanvas);

            var tileData = ImageCutter.GetImagePart(tileImage, relevantAreaOfTile);
            var maskData = ImageCutter.GetImagePart(maskInOverlap, relevantAreaOfMask);

            MaskBlender maskBlender = new MaskBlender();
            maskBlender.BlendImages(canvasData, tileData, maskData);

            ImagePaster.PasteInto(tileImage, canvasData, relevantAreaOfTile.Location);

            canvasData.Dispose();
            tileData.Dispose();
            maskData.Dispose();
        }

        private Rectangle GetRelevantAreaOfMask(CanvasBlendingArea blendingArea, Rectangle actualRectInCanvas)
        {
            // The mask spans exactly the overlap, so its offset is measured from the overlap's
            // origin. Example: overlap at (100, 50) and clipped area at (120, 50) give a mask
            // offset of (20, 0).
            return new Rectangle(actualRectInCanvas.Location.Subtract(blendingArea.Overlap.Location), actualRectInCanvas.Size);
        }

        private Rectangle GetRelevantAreaOfTile(CanvasBlendingArea blendingArea, Rectangle actualRectInCanvas)
        {
            // Example: a tile at (90, 40) and a clipped area at (120, 50) give a tile-local offset
            // of (30, 10).
            return new Rectangle(actualRectInCanvas.Location.Subtract(blendingArea.Tile.Location), actualRectInCanvas.Size);
        }
        #endregion
    }
}
