/*
 * Aligns each tile to a neighbouring tile by comparing small patches, called control points, taken
 * from the strip where the two tiles overlap. For each tile pair it builds matching lists of
 * patches for the two facing sides and blurs each patch pair. A shift detector measures how far
 * each patch moved. It drops patches whose shift is far from the median and uses the mean shift of
 * the rest to correct the expected relative position. The per-patch results are kept in
 * ControlPointRegistrations under a "tile-neighbor" key. CheckValidityOfAllRegistrations reads
 * them later to set validity again from the share of valid patches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Algorithms.ShiftDetection;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment
{
    /// <summary>
    /// A row-by-row aligner that supplies its own per-pair registration, reset and validity steps
    /// to the base class.
    /// </summary>
    [DisplayName("Control Point Tile Aligner")]
    public class ControlPointAligner : BaseRowByRowAligner
    {
        private const string NameForDisplay = "Control Point Aligner";
        /// <summary>
        /// A patch narrower or shorter than this, on either side of a pair, is never measured and
        /// stays invalid.
        /// </summary>
        public static readonly Size MinimumControlPointSize = new Size(4, 4);
        private readonly ILogger<ControlPointAligner> logger;      
        
        // =========================================
        // PUBLIC PROPERTIES
        //
        #region PUBLIC PROPERTIES
        public IImageShiftDetector ShiftDetector { get; set; }

        /// <summary>
        /// Both sides of a pair get exactly this many patches, and they are paired by index, so
        /// patch i on one tile is compared with patch i on the other.
        /// </summary>
        [Category("Tuning")]
        [Description("Number of control points to use per tile side")]
        public int NumberOfControlPoints { get; set; }
        [Category("Performance")]
        [Description("Switch to force square shaped control points (faster at the costs of robustness)")]
        public bool ForceSquareShapedSubAreas { get; set; }
        [Category("Performance")]
        [Description("Switch to make control points powers of 2 for faster FFT (at the costs of robustness)")]
        public bool OptimizeForFft { get; set; }

        /// <summary>
        /// Compared against each patch's distance from the median shift, in pixels as the log
        /// message states.
        /// </summary>
        [Category("Tuning")]
        [Description("Specifies how much a control point may deviate from average before its considered an outlier (and thus invalid)")]
        public float MaximumDeviationBeforeOutlier { get; set; }
        /// <summary>
        /// Example with 9 patches and the default 0.3: 3 valid gives 0.333 and passes, while 2
        /// valid gives 0.222 and fails.
        /// </summary>
        [Category("Tuning")]
        [Description("Minimum fraction of points that should be valid for the registration to be considered as valid")]
        public double MinimumValidPointRatio { get; set; }

        [Category("Tuning")]
        public bool GaussianBlurEnabled { get; set; }
        [Category("Tuning")]
        [Description("Sigma of gaussian blurring if enabled")]
        public double GaussianBlurSigmaInPixels { get; set; }
        /// <summary>
        /// The key is built by GetKeyForControlPointRegistrations as "tile-neighbor", and each
        /// value holds one Connection per patch pair.
        /// </summary>
        [Category("Diagnostics")]
        [Description("Collection of all the point-to-point registrations")]
        public Dictionary<string, ConnectionCollection> ControlPointRegistrations { get; private set; }
        #endregion

        // =========================================
        // CTOR
        //
        #region CTOR
        public ControlPointAligner(ILogger<ControlPointAligner>  logger) : this (null, null,logger)
        {
            
        }

        /// <summary>
        /// TileSet and TileImageProvider may be null here, but GetPointGenerator reads
        /// TileSet.TileSize and overlaps, so TileSet must be set before any registration runs.
        /// </summary>
        public ControlPointAligner(TileSet tileSet, ITileImageFactory tileImageProvider, ILogger<ControlPointAligner>  logger) 
            : base(NameForDisplay,logger)
        {
            this.logger = logger;
            this.TileImageProvider = tileImageProvider;
            this.TileSet = tileSet;

            // One detector instance is reused for every patch pair; its ReferenceImage is
            // overwritten before each measurement.
            ShiftDetector = CreateDefaultShiftDetector();

            ControlPointRegistrations = new Dictionary<string, ConnectionCollection>();
            // Defaults: 9 square, power-of-2 patches per side; a 4-pixel outlier limit; at least
            // 30% of patches valid; Gaussian blur with sigma 2.
            SetDefaultSwitches();
        }
        #endregion

        // =========================================
        // PRIVATE METHODS
        //
        #region PRIVATE METHODS

        private static IImageShiftDetector CreateDefaultShiftDetector()
        {
            // Set up for plain cross-correlation with one candidate, whole-pixel shifts and no
            // caching, scoring, diagnostics, edge enhancement, noise suppression or wrap-around
            // protection.
            FftShiftDetector result = new FftShiftDetector();

            result.CorrelationMetrics = FftShiftDetector.CorrelationMetricsType.CrossCorrelation;
            result.EnableDiagnostics = false;
            result.EnableCaching = false;
            result.EnableEdgeEnhancement = false;
            result.EnableNoiseSuppression = false;
            result.NumberOfCandidatesToEvaluate = 1;
            result.EnableScoreCalculation = false;
            result.EnableSubPixelAccuracy = false;
            result.WrapAroundProtection = FftShiftDetector.WrapAroundProtectionType.None;

            return result;
        }

        private void SetDefaultSwitches()
        {
            ForceSquareShapedSubAreas = true;
            OptimizeForFft = true;

            NumberOfControlPoints = 9;
            MinimumValidPointRatio = 0.3;
            MaximumDeviationBeforeOutlier = 4.0f;

            GaussianBlurEnabled = true;
            GaussianBlurSigmaInPixels = 2.0;
        }

        /// <summary>
        /// Clears the stored per-patch results, so CheckValidityOfAllRegistrations finds nothing to
        /// re-check until pairs are registered again.
        /// </summary>
        protected override void ResetInternals()
        {
            ShiftDetector.Reset();

            ControlPointRegistrations.Clear();
        }

        /// <summary>
        /// Called by the base class for each tile pair; the stale entry must go first because
        /// Dictionary.Add on the same key would throw.
        /// </summary>
        protected override TileRegistration RegisterToNeighbor(RawImage tileImage, RawImage neighborImage,
            AdjacentPosition neighborLocation, Tile tile, Tile neighborTile)
        {
            ClearExistingControlPoints(tile, neighborTile);

            return RegisterWithControlPointTechnique(tileImage, neighborImage, neighborLocation, tile, neighborTile);
        }

        public static string GetKeyForControlPointRegistrations(Tile tile, Tile neighborTile)
        {
            return GetKeyForControlPointRegistrations(tile.TileKey, neighborTile.TileKey);
        }

        /// <summary>
        /// Key order matters: tile A with neighbour B gives "A-B" and B with A gives "B-A", so a
        /// lookup must pass the tiles in the same order used when storing.
        /// </summary>
        public static string GetKeyForControlPointRegistrations(TileKey tile, TileKey neighborTile)
        {
            return $"{tile}-{neighborTile}";
        }

        public static string GetKeyForControlPointRegistrations(TileRegistration registration)
        {
            // Uses registration.Tile then registration.ReferenceTile, so it finds a stored entry
            // only when those match the tile/neighbor order used in
            // RegisterWithControlPointTechnique.
            return GetKeyForControlPointRegistrations(registration.Tile, registration.ReferenceTile);
        }

        private void ClearExistingControlPoints(Tile tile, Tile neighborTile)
        {
            string registrationKey = GetKeyForControlPointRegistrations(tile, neighborTile);
            if (ControlPointRegistrations.ContainsKey(registrationKey))
            {
                ControlPointRegistrations.Remove(registrationKey);
            }
        }

        private TileRegistration RegisterWithControlPointTechnique(RawImage tileImage, RawImage neighborImage,
            AdjacentPosition neighborLocation, Tile tile, Tile neighborTile)
        {
            // 'Tile' refers to the first image, the reference image
            // 'neighborTile' refers to the second image, 
            // The registration will therefore measure the movement (shift) of the second image
            // compared to the first image
            // If both images are the same, the shift will remain at 0, 0

            // Generate control points
            List<ControlPoint> tilePoints;
            List<ControlPoint> neighborPoints;
            // Tile patches sit on the side facing the neighbour and neighbour patches on the
            // opposite side, so both lists cover the same physical overlap.
            GenerateControlPoints(neighborLocation, out tilePoints, out neighborPoints);

            TagControlPoints(tilePoints, tile, neighborLocation);
            TagControlPoints(neighborPoints, neighborTile, neighborLocation.GetOpposite());

            // Registration of each point
            var registrations = RegisterAllControlPoints(tileImage, tilePoints, neighborImage, neighborPoints);

            // Consolidate results
            var tileRegistration = ConsolidateIntoTileRegistration(tile, neighborTile, neighborLocation, registrations);

            // Store the control point registrations for diagnostics
            string registrationKey = GetKeyForControlPointRegistrations(tile, neighborTile);
            // Stored after consolidation, so the collection already carries the outlier
            // invalidations made by RejectOutliers.
            ControlPointRegistrations.Add(registrationKey, registrations);

            return tileRegistration;
        }

        private void GenerateControlPoints(AdjacentPosition neighborLocation,
            out List<ControlPoint> tilePoints, out List<ControlPoint> neighborPoints)
        {
            // A Top or Bottom neighbour gives a horizontal strip and a Left or Right neighbour
            // gives a vertical strip; any other position throws NotSupportedException.
            ControlPointGenerator controlPointGenerator = GetPointGenerator(neighborLocation);
            controlPointGenerator.UseSquareShapedOnly = ForceSquareShapedSubAreas;
            controlPointGenerator.UsePowersOf2Only = OptimizeForFft;

            tilePoints = controlPointGenerator.Generate(neighborLocation, NumberOfControlPoints);
            // Both calls share one generator and its settings, so the two lists have equal sizes,
            // spacing and along-strip positions and differ only in the cross-strip offset.
            neighborPoints = controlPointGenerator.Generate(neighborLocation.GetOpposite(), NumberOfControlPoints);
        }

        private void TagControlPoints(List<ControlPoint> controlPoints, Tile tile, AdjacentPosition tileSide)
        {
            int pointCounter = 0;
            foreach (var point in controlPoints)
            {
                // Example: row 2, column 15, side Bottom, first point gives
                // "Tile_002-015_Bottom_Point_0"; row and column are zero-padded to three digits.
                string strTag = $"Tile_{tile.Row:000}-{tile.Column:000}_{tileSide}_Point_{pointCounter++}";
                point.Tag = strTag;
            }
        }

        private ControlPointGenerator GetPointGenerator(AdjacentPosition neighborLocation)
        {
            if (IsHorizontalStrip(neighborLocation))
            {
                return new ControlPointGeneratorHorizontal(TileSet.TileSize, TileSet.OverlapX, TileSet.OverlapY);
            }
            
            if (IsVerticalStrip(neighborLocation))
            {
                return new ControlPointGeneratorVertical(TileSet.TileSize, TileSet.OverlapX, TileSet.OverlapY);
            }

            throw new NotSupportedException("Only horizontal and vertical alignment is supported");
        }

        private static bool IsHorizontalStrip(AdjacentPosition neighbor)
        {
            // A neighbour above or below shares a horizontal band with the tile, so a vertical
            // direction selects the horizontal strip generator.
            return neighbor.IsVerticalDirection();
        }

        private static bool IsVerticalStrip(AdjacentPosition neighbor)
        {
            return neighbor.IsHorizontalDirection();
        }

        private ConnectionCollection RegisterAllControlPoints(RawImage tileImage, List<ControlPoint> tilePoints, 
            RawImage neighborImage, List<ControlPoint> neighborPoints)
        {
            ConnectionCollection registrations = new ConnectionCollection();

            // Register the points, one at a time
            for (int pointCounter = 0; pointCounter < NumberOfControlPoints; pointCounter++)
            {
                ControlPoint tileCp = tilePoints[pointCounter];
                ControlPoint neighborCp = neighborPoints[pointCounter];

                Connection registration = RegisterCorrespondingPoints(tileImage, tileCp, neighborImage, neighborCp);
             
                registrations.Add(registration);
            }

            return registrations;
        }

        private Connection RegisterCorrespondingPoints(RawImage tileImage, ControlPoint tileCp, 
            RawImage neighborImage, ControlPoint neighborCp)
        {
            // Starts as invalid with a zero shift, so an undersized pair still contributes an
            // invalid entry and keeps the collection's Count equal to the number of patches.
            var pointRegistration = new Connection(neighborCp, tileCp, PointF.Empty)
            {
                IsValid = false
            };

            if (!ArePointsBigEnough(tileCp, neighborCp))
            {
                return pointRegistration;
            }

            // Extract sub-images
            using (var tileSubImage = GetSubImage(tileImage, tileCp))
            using (var neighborSubImage = GetSubImage(neighborImage, neighborCp))
            {
                // Blur happens after cutting, on the patch copies only, so the full tile images
                // are left unchanged.
                PreProcessInPlace(tileSubImage);
                PreProcessInPlace(neighborSubImage);

               // Determine the shift
                ShiftDetector.ReferenceImage = neighborSubImage;
                double score;
                // The neighbour patch is the reference and the tile patch is measured against it;
                // the score output is discarded, and a shift is marked valid whatever its value.
                var resultPoint = ShiftDetector.GetImageShift(tileSubImage, out score);

                pointRegistration = new Connection(neighborCp, tileCp, resultPoint)
                {
                    IsValid = true
                };
            }

            return pointRegistration;
        }

        private static bool ArePointsBigEnough(ControlPoint cp1, ControlPoint cp2)
        {
            return IsPointBigEnough(cp1) && IsPointBigEnough(cp2);
        }

        private static bool IsPointBigEnough(ControlPoint point)
        {
            return (point.Width >= MinimumControlPointSize.Width) && (point.Height >= MinimumControlPointSize.Height);
        }

        private static RawImage GetSubImage(RawImage tileImage, ControlPoint point)
        {
            Rectangle rectangle = point.ToRectangle();
            // The patch rectangle comes straight from the generator in tile coordinates.
            return ImageCutter.GetImagePart(tileImage, rectangle);      
        }

        private void PreProcessInPlace(RawImage image)
        {
            // Blur all the images to suppress noise and increase SNR
            if (GaussianBlurEnabled)
            {
                var rip = new RIPL();
                // Source and destination are the same image, so the blur overwrites the patch.
                rip.Filters.Gauss(image, GaussianBlurSigmaInPixels, image);
            }
        }

        private TileRegistration ConsolidateIntoTileRegistration(Tile tile, Tile neighborTile,
            AdjacentPosition neighborLocation, ConnectionCollection pointRegistrations)
        {
            // Starts invalid with score 0 and the expected relative position from tile size,
            // direction and overlaps; failure paths return with that expected position unchanged.
            var registration = new TileRegistration(neighborTile, tile, PointF.Empty, 0.0d, false);
            registration.RelativePosition = TileMath.CalcRelativePosition(TileSet.TileSize, neighborLocation, TileSet.OverlapX, TileSet.OverlapY);

            if (HasNoValidPoints(pointRegistrations))
            {
                SetToRegistrationFailed(tile, registration);
            }
            else
            {
                // Runs only when some patches are valid; it can invalidate more patches, so
                // validity is checked again afterwards.
                RejectOutliers(tile, pointRegistrations);

                if (HasNoValidPoints(pointRegistrations))
                {
                    SetToAllOutliers(tile, registration);
                }
                else
                {
                    SetToCalculatedShift(tile, registration, pointRegistrations);
                }
            }

            return registration;
        }

        private static bool HasNoValidPoints(ConnectionCollection pointRegistrations)
        {
            return (pointRegistrations.CountValid == 0); 
        }

        private void SetToRegistrationFailed(Tile tile, TileRegistration registration)
        {
            registration.IsValid = false;
            registration.Score = 0.0;
            
            logger.LogInformation("SetToRegistrationFailed, {message}", "None of the controls points were registered successfully");
        }

        private void SetToAllOutliers(Tile tile, TileRegistration registration)
        {
            registration.IsValid = false;
            registration.Score = 0.0;
            logger.LogInformation("SetToAllOutliers, {message}", "None of the control points is valid (not meeting outlier criterion)");
        }

        private void RejectOutliers(Tile tile, ConnectionCollection pointRegistrations)
        {
            // Statistics are built on the same collection, so InvalidateOutliers changes the flags
            // that HasNoValidPoints and the later mean read.
            ConnectionShiftStatistics pointRegistrationShiftStatistics = new ConnectionShiftStatistics(pointRegistrations);

            // Get metrics
            PointF median = pointRegistrationShiftStatistics.Median();

            // Invalidate points that don't match the median
            pointRegistrationShiftStatistics.InvalidateOutliers(median, MaximumDeviationBeforeOutlier);
            
            logger.LogInformation("RejectOutliers, Median: {median}", median);
            logger.LogInformation("RejectOutliers, Outlier Criterion: {pixels} pixels", MaximumDeviationBeforeOutlier);
        }

        private void SetToCalculatedShift(Tile tile, TileRegistration registration,
            ConnectionCollection pointRegistrations)
        {
            // Built again after outlier rejection so the mean and sigma use only the patches still
            // valid.
            ConnectionShiftStatistics stats = new ConnectionShiftStatistics(pointRegistrations);

            // Get remaining mean and sigma
            PointF sigma;
            PointF mean = stats.Mean(out sigma);

            // Log
            logger.LogInformation("SetToCalculatedShift, Mean (without outliers): {mean}", mean);
            logger.LogInformation("SetToCalculatedShift, Sigma (without outliers): {sigma}", sigma);

            // Use mean as new shift measurement
            // Since we are measuring the relative movement compared to what we expect the relative position to be
            PointF absoluteShift = mean.ToTileShift();
            // Every tile patch and its partner differ only by the fixed cross-strip offset, so the
            // first pair's top-left difference holds for all pairs even if that pair is invalid.
            Point expectedPosition = pointRegistrations[0].ReferencePoint.TopLeft.Subtract(pointRegistrations[0].UnregisteredPoint.TopLeft);
            // Final position is the expected offset plus the measured mean shift.
            registration.RelativePosition = ((PointF)expectedPosition).Add(absoluteShift);

            // Calculate the fraction of valid points of the total number registered and set it as the score
            registration.Score = GetScoreFromConnectionValidity(pointRegistrations);

            // Determine whether we had enough valid control points left
            registration.IsValid = GetValidityFromConnectionValidity(pointRegistrations, MinimumValidPointRatio);
        }

        private static double GetScoreFromConnectionValidity(ConnectionCollection pointRegistrations)
        {
            // Example: 6 of 9 patches valid gives 0.667; called only when at least one is valid.
            return 1.0 * pointRegistrations.CountValid / pointRegistrations.Count;
        }

        private static bool GetValidityFromConnectionValidity(ConnectionCollection pointRegistrations, double minimumValidRatio)
        {
            // Returns early when none are valid, which also avoids dividing by a zero Count.
            if (pointRegistrations.CountValid == 0)
            {
                return false;
            }
            return ((1.0 * pointRegistrations.CountValid / pointRegistrations.Count) >= minimumValidRatio);
        }

        protected override void CheckValidityOfAllRegistrations()
        {
            // Set validity of each registration by ratio of valid points, if one exists
            foreach (var registration in TileRegistrations)
            {
                // DEFAULT registrations are skipped, and a registration with no stored patches
                // keeps its current validity before the base checks run.
                if (registration.RegistrationMethod != TileRegistrationMethod.DEFAULT)
                {
                    string registrationKey = GetKeyForControlPointRegistrations(registration);
                    ConnectionCollection controlPointRegistrations;
                    if (ControlPointRegistrations.TryGetValue(registrationKey, out controlPointRegistrations))
                    {
                        registration.IsValid = GetValidityFromConnectionValidity(controlPointRegistrations, MinimumValidPointRatio);
                    }
                }
            }

            // Set validity of each registration by other criteria
            base.CheckValidityOfAllRegistrations();

        }

        #endregion
    }
}
