namespace Rendario.Stitching.Algorithms.Blending
{
    using Rendario.Imaging;
    using Rendario.Stitching.Algorithms.Blending.Factories;
    using Rendario.Stitching.Algorithms.Common;
    using Rendario.Stitching.Types;
    using Maps.Common.LargeImage;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Drawing;

    /// <summary>
    /// Facilitates basic stitching info. Can handle different sizes of tiles (f.ex LDAF arrays with Mosaic module).
    /// </summary>
    public abstract class BaseTileSetBlender : TileSetWorker, ITileSetBlender, ITileSetWorker
    {
        /// <summary>
        /// Occurs when a tile has been blended.
        /// </summary>
        public event EventHandler<TileEventArgs> TileBlended;

        /// <summary>
        /// offsetX and offsetY stay zero unless a custom canvas size is given. They then centre the
        /// montage in that canvas.
        /// </summary>
        private readonly BrightnessNormalizerFactory brightnessNormalizerFactory;
        private readonly ILogger<BaseTileSetBlender> logger;
        private BrightnessNormalizer brightnessNormalizer;
        private Size? customCanvasSize;
        private int offsetX;
        private int offsetY;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseTileSetBlender"/> class.
        /// </summary>
        /// <param name="tileSet">The tile set.</param>
        /// <param name="tileImageFactory">The tile image factory.</param>
        /// <param name="canvasFactory">The canvas factory.</param>
        /// <param name="customCanvasSize">Custom size of the canvas.</param>
        /// <param name="brightnessNormalizerFactory">The brightness normalizer factory.</param>
        /// <param name="logger">The logger.</param>
        protected BaseTileSetBlender(
            TileSet tileSet,
            ITileImageFactory tileImageFactory,
            ILargeImageFactory canvasFactory,
            Size? customCanvasSize,
            BrightnessNormalizerFactory brightnessNormalizerFactory,
            ILogger<BaseTileSetBlender> logger)
            : this(tileSet, tileImageFactory, canvasFactory, brightnessNormalizerFactory, logger)
        {
            // This constructor adds a fixed canvas size. The area from tile positions is then
            // centred in it rather than defining the canvas size.
            this.customCanvasSize = customCanvasSize;
        }

        protected BaseTileSetBlender(
            TileSet tileSet,
            ITileImageFactory tileImageFactory,
            ILargeImageFactory canvasFactory,
            BrightnessNormalizerFactory brightnessNormalizerFactory,
            ILogger<BaseTileSetBlender> logger)
            : base(tileSet, logger)
        {
            this.brightnessNormalizerFactory = brightnessNormalizerFactory;
            this.logger = logger;
            this.TileImageProvider = tileImageFactory;
            this.CanvasProvider = canvasFactory;

            this.Canvas = null;
            this.CanvasOrigin = new Point(0, 0);
            // Cropping is on by default, so the canvas uses the cropped stitching area rather than
            // the full one.
            this.EnableCropping = true;
        }


        /// <summary>
        /// Gets the canvas the tile set is stitched into.
        /// </summary>
        public ILargeImage Canvas { get; private set; }

        /// <summary>
        /// Gets the canvas origin.
        /// </summary>
        public Point CanvasOrigin { get; private set; }

        /// <summary>
        /// Gets or sets the canvas provider.
        /// </summary>
        /// <value>
        /// The canvas provider.
        /// </value>
        public ILargeImageFactory CanvasProvider { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether cropping is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if cropping is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool EnableCropping { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to normalize the brightness of tiles before stitching them.
        /// </summary>
        /// <value>
        ///   <c>true</c> if to normalize the brightness; otherwise, <c>false</c>.
        /// </value>
        public bool NormalizeBrightness { get; set; }

        /// <summary>
        /// Sets the canvas.
        /// </summary>
        /// <param name="canvas">The canvas.</param>
        /// <param name="canvasOrigin">The canvas origin.</param>
        public void SetCanvas(ILargeImage canvas, Point canvasOrigin)
        {
            this.Canvas = canvas;
            this.CanvasOrigin = canvasOrigin;
        }


        /// <summary>
        /// Resets all internals not covered by <see cref="SoftReset"/> or <see cref="TileSetWorker.HardReset" />.
        /// </summary>
        protected override void ResetInternals()
        {
            // Dropping the canvas makes the next run create a new one from the tile positions
            // current at that time.
            this.Canvas = null;
            this.CanvasOrigin = Point.Empty;
        }

        /// <summary>
        /// Stitches the specified tile into the canvas according to its position.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <exception cref="ArgumentNullException">tile</exception>
        /// <exception cref="InvalidOperationException">No canvas has been set to stitch into nor is there a factory available to create one.</exception>
        /// <exception cref="TileSetWorkerException">Tile[row,column] image not available.</exception>
        /// <exception cref="TileSetWorkerException">Tile[row,column], context: {context} tile not available in tileset.</exception>
        public void StitchTile(Tile tile)
        {
            this.logger.LogInformation("StitchTile, {tile}", tile);
            this.ProcessSingleTile(tile);
        }

        /// <summary>
        /// Stitches the tile set bases on the tiles positions relatively to each other.
        /// </summary>
        /// <returns>The results of executing the operation.</returns>
        /// <exception cref="InvalidOperationException">No canvas has been set to stitch into nor is there a factory available to create one.</exception>
        /// <exception cref="TileSetWorkerException">Tile[row,column] image not available.</exception>
        /// <exception cref="TileSetWorkerException">Tile[row,column], context: {context} tile not available in tileset.</exception>
        public TileSetWorkerResults StitchTiles()
        {
            this.logger.LogInformation("StitchTiles");
            // A full run creates a new normalizer for the current tile set. The single-tile path
            // creates one only if none exists yet.
            this.brightnessNormalizer = this.brightnessNormalizerFactory.Create(this.TileSet, this.TileImageProvider);
            return this.ProcessTileSet();
        }

        /// <summary>
        /// Gets a value indicating whether if this object supports tile sets sparse sets (sets with missing tiles).
        /// </summary>
        /// <remarks>
        /// The iteration is considered to be of sparse set support if some (or all) tiles in the set
        /// might be missing.
        ///
        /// The tile sets sparsed updater supports processing sparse tile sets
        /// </remarks>
        public override bool SupportsSparseSets
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether iteration supports tile sets that do not have a uniform tile size.
        /// </summary>
        public override bool SupportsNonUniformTileSizes
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Called before any processing is done for a single tile.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <param name="parameters">The parameters.</param>
        /// <exception cref="ArgumentNullException">The tile is null.</exception>
        protected override void ProcessSingleTileCheckPreconditions(Tile tile, params object[] parameters)
        {
            base.ProcessSingleTileCheckPreconditions(tile, parameters);
        }

        /// <summary>
        /// Called to process a single tile.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <param name="parameters">The parameters.</param>
        protected override void ProcessSingleTileExecute(Tile tile, params object[] parameters)
        {
            // The single-tile path checks for a canvas on every call, while a full run does so
            // once in ProcessTileSetPrepare.
            this.AssureCanvas();
            this.StitchSingleTile(tile);
            this.OnTileBlended(tile);
        }

        /// <summary>
        /// Called to perform preparations before the iteration begins.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <exception cref="InvalidOperationException">No canvas has been set to stitch into nor is there a factory available to create one or no provider set for tile image.</exception>
        protected override void ProcessTileSetPrepare(params object[] parameters)
        {
            this.AssureCanvas();
            base.ProcessTileSetPrepare(parameters);
        }

        /// <summary>
        /// This method is called back for every tile in the set.
        /// If the method returns true then iteration continues by proceeding with the next tile
        /// otherwise iteration process is interrupted.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns>
        /// True to continue iteration with next tile, false to interrupt it.
        /// </returns>
        /// <exception cref="TileSetWorkerException">Tile[row,column] image not available.</exception>
        protected override bool ProcessTileSetIterationStep(Tile tile, params object[] parameters)
        {
            this.StitchSingleTile(tile);
            this.OnTileBlended(tile);
            // A full run never stops early here. Failures surface as exceptions, not as a false
            // result.
            return true;
        }

        private void StitchSingleTile(Tile tile)
        {
            var stitchPosition = this.GetStitchPosition(tile);
            using (var reference = this.TileImageProvider.GetImage(tile))
            {
                ThrowIfRefIsNull(tile, reference);
                var tileImage = reference.Resource;

                if (this.NormalizeBrightness)
                {
                    if (this.brightnessNormalizer == null)
                        this.brightnessNormalizer = this.brightnessNormalizerFactory.Create(this.TileSet, this.TileImageProvider);

                    var normalizedImage = this.brightnessNormalizer.NormalizeTile(tile, tileImage, this.CanvasOrigin);
                    // Using on null is allowed. Only a new image from the normalizer is disposed,
                    // never the tile image held by the reference.
                    using (normalizedImage != tileImage ? normalizedImage : null)
                    {
                        this.StitchTileImage(tile, normalizedImage, stitchPosition);
                    }
                }
                else
                {
                    this.StitchTileImage(tile, tileImage, stitchPosition);
                }
            }
        }

        /// <summary>
        /// Only available after <see cref="TileSetWorker.HasStarted" /> returns true. Gets a string representation of the progress of a
        /// single <i>loop-iteration</i> while internal loops are happening. It's an alternate way of getting
        /// the progress information than from <see cref="TileSetWorker.OnProgressChanged" />.
        /// </summary>
        /// <returns></returns>
        protected override string GetProgressMessageProcessBegin()
        {
            return "Stitching tile set...";
        }

        /// <summary>
        /// Generates a string of the current progress of the happened <i>loop-iteration</i> to allow users to log the progress
        /// in other ways than by subscribing to the <see cref="TileSetWorker.OnProgressChanged" />.
        /// </summary>
        /// <returns></returns>
        protected override string GetProgressMessageProcessComplete()
        {
            return "Stitching completed.";
        }

        /// <summary>
        /// Only available after <see cref="TileSetWorker.HasStarted" /> returns true. Gets a string representation of the progress of a
        /// single <i>loop-iteration</i> while internal loops are happening. It's an alternate way of getting
        /// the progress information than from <see cref="TileSetWorker.OnProgressChanged" />.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="column">The column.</param>
        /// <param name="tile">The current tile, or null if the current iteration has no tile present.</param>
        protected override string GetProgressMessageIterationStepBegin(int row, int column, Tile tile)
        {
            // Row and column are shown 1-based, unlike the exception text in ThrowIfRefIsNull.
            return string.Format("Stitching tile [{0},{1}]...", tile.Row + 1, tile.Column + 1);
        }

        /// <summary>
        /// Generates a string of the current progress of the happened <i>loop-iteration</i> to allow users to log the progress
        /// in other ways than by subscribing to the <see cref="TileSetWorker.OnProgressChanged" />.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="column">The column.</param>
        /// <param name="tile">The tile at the row and column position, or null if no tile is present on that position.</param>
        protected override string GetProgressMessageIterationStepComplete(int row, int column, Tile tile)
        {
            return string.Format("Stitched tile [{0},{1}].", tile.Row + 1, tile.Column + 1);
        }

        /// <summary>
        /// Gets the position to stitch the tile's image at.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <returns>The position.</returns>
        protected PointF GetStitchPosition(Tile tile)
        {
            var pos = tile.PositioningDetails.AlignedPosition;
            // Canvas position is aligned position plus centring offset plus canvas origin. If the
            // stitching area starts at (-20,-5), the origin is (20,5) and a tile aligned at
            // (-20,-5) lands at (0,0).
            pos += new SizeF(this.offsetX, this.offsetY);

            if (this.CanvasOrigin != Point.Empty)
            {
                pos += new SizeF(this.CanvasOrigin);
            }

            return pos;
        }

        /// <summary>
        /// Stitches the specified tile into the canvas according to its position.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <param name="tileImage">The tile image.</param>
        /// <param name="tileStitchPosition">The position to stitch the tile at.</param>
        protected abstract void StitchTileImage(Tile tile, RawImage tileImage, PointF tileStitchPosition);

        private void AssureCanvas()
        {
            // Throws only when there is neither a canvas nor a provider. A canvas set through
            // SetCanvas is used as it is.
            this.ThrowIfNoCanvasOrFactory();

            if (this.Canvas == null)
            {
                this.OnProgressChanged("Creating canvas...");
                this.InitCanvas();
                this.OnProgressChanged("Canvas created successfully.");
            }
        }

        /// <summary>
        /// Initializes the canvas according to tile overlap.
        /// </summary>
        private void InitCanvas()
        {
            Rectangle canvasSize = this.GetCanvasArea();

            // Need first tile to get image dimensions and encoding.
            Tile tile = this.TileSet.Tiles.FirstTile;

            using (var reference = this.TileImageProvider.GetImage(tile))
            {
                ThrowIfRefIsNull(tile, reference);
                var tileImage = reference.Resource;
                this.Canvas = this.CanvasProvider.Create(canvasSize.Size, tileImage.Descriptor.Encoding, tileImage.Descriptor.Bits);
                // The origin is the negated area position, so the area's top-left corner maps to
                // canvas (0,0).
                this.CanvasOrigin = new Point(-canvasSize.X, -canvasSize.Y);
            }
        }

        private static void ThrowIfRefIsNull(Tile tile, Rendario.Common.Cache.Reference<RawImage> reference)
        {
            if (reference == null)
            {
                throw new TileSetWorkerException(tile.Row, tile.Column, string.Format("Tile[{0},{1}] image not available.", tile.Row, tile.Column), null, tile);
            }
        }

        /// <summary>
        /// Gets the area of the canvas based on the <see cref="EnableCropping"/> flag.
        /// </summary>
        /// <returns>The canvas area.</returns>
        private Rectangle GetCanvasArea()
        {
            Rectangle canvasSize;

            // Calculate the size the canvas must be in order to hold the montage.
            CanvasAnalyzer canvasAnalyzer = new CanvasAnalyzer(this.TileSet);
            // The cropped or full area comes from the tiles' current positions, so positions must
            // be final before the canvas is created.
            if (this.EnableCropping)
            {
                canvasSize = canvasAnalyzer.GetCroppedStitchingArea();
            }
            else
            {
                canvasSize = canvasAnalyzer.GetFullStitchingArea();
            }

            if (this.customCanvasSize.HasValue)
            {
                var oldWidth = canvasSize.Width;
                var oldHeight = canvasSize.Height;

                // Only the size is replaced. X and Y still come from the computed area, so the
                // origin is unchanged.
                canvasSize.Width = this.customCanvasSize.Value.Width;
                canvasSize.Height = this.customCanvasSize.Value.Height;

                // Centres the content. An area 900 wide in a 1000-wide canvas gives an offset of
                // 50. A smaller custom size gives a negative offset, and integer division
                // truncates toward zero, so -101 / 2 is -50.
                this.offsetX = (canvasSize.Width - oldWidth) / 2;
                this.offsetY = (canvasSize.Height - oldHeight) / 2;
            }

            return canvasSize;
        }

        private void ThrowIfNoCanvasOrFactory()
        {
            // Either a canvas set through SetCanvas or a provider to create one is enough.
            if (this.Canvas == null && this.CanvasProvider == null)
            {
                throw new InvalidOperationException(@"No canvas has been set to stitch into, nor is there a factory available to create one.");
            }
        }

        private void OnTileBlended(Tile tile)
        {
            this.TileBlended?.Invoke(this, new TileEventArgs(tile));
        }
    }
}
