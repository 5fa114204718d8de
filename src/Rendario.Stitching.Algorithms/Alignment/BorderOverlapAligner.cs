/*
 * Finds each tile's shift to a neighbor by cutting out the border strips where the two tiles
 * overlap and running an image shift detector on them. The detector is built from
 * ShiftDetectionMethod by ShiftDetectorFactory with fixed defaults, and the validator comes from
 * the injected factory. Setting ShiftDetectionMethod or TypeOfImageData rebuilds both and then
 * tunes them for the chosen image-data profile. The strips are widened by
 * ImageOverlapToTilesetOverlapRatio relative to the tile set's overlap, and the detected shift is
 * added to the offset between the strips to give the tile's shift from its neighbor. Unless
 * DoNotResetShiftDetector is set, the detector is reset after each detection.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.Alignment.Factories;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Algorithms.ShiftDetection;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment
{
    /// <summary>
    /// Aligns tiles relative to one another through a process of shiftr detection and identification of
    /// high-confidence shifts. Works on sparse sets, tiles can be registered individually and if there
    /// are conflicting/bad alignments in the vicinity, other ones will be used to try to determine a
    /// proper alignment.
    /// </summary>
    [DisplayName("Border-overlap Tile Aligner")]
    public class BorderOverlapAligner : BaseRowByRowAligner
    {
        /// <summary>
        /// Used at construction and again on every profile or method change to make a fresh
        /// validator.
        /// </summary>
        readonly BorderOverlapAlignerValidatorFactory overlapAlignerValidatorFactory;


        #region Non-specific tileset tuning properties

        /// <summary>
        /// To avoid marginal signals on image content near the other overlap boundary, the amount used
        /// for registration by the shift detection algorithm can be higher than the specified overlap;
        /// this property is the overlap-scaler.
        /// </summary>
        [Category("Tuning")]
        [Description("Amount of overlap to use for image alignment, expressed as a ratio of the tileset's overlap")]
        public double ImageOverlapToTilesetOverlapRatio { get; set; }

        /// <summary>
        /// Can be replaced directly, but setting ShiftDetectionMethod or TypeOfImageData afterwards
        /// swaps in a new default detector and drops such changes.
        /// </summary>
        [Category("Tuning")]
        [Description("Switches on the registration algorithm")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public IImageShiftDetector ShiftDetector { get; set; }

        /// <summary>
        /// The setter rebuilds the detector and validator and reapplies the current profile, so
        /// thresholds set earlier through SetScoreThreshold are lost; set this first and tune
        /// afterwards.
        /// </summary>
        [Category("Tuning")]
        [Description("The registration algorithm to use")]
        public SupportedShiftDetectors ShiftDetectionMethod
        {
            get { return shiftDetectionMethod; }
            set
            {
                shiftDetectionMethod = value;
                ApplyStitchingProfile(typeOfImageData);
            }
        }

        [Category("Diagnostics")]
        [Description("Switch to avoid resetting the shift detector after each alignment, so its internals can be diagnosed; by default it should be false to reduce memory pressure")]
        public bool DoNotResetShiftDetector { get; set; }

        #endregion

        #region Defaults from literature
        /// <summary>
        /// 20% overlap-scaling works well for FFT. From Preibisch et al. [1], section "Parameters:",
        /// second bullet. The registration quality would increase from from 1.0 onward up till 1.2,
        /// and decrease onward from there; on the other hand the actual computation time increases
        /// too from 1.0 onward, so 1.2 is the best optimum.
        /// </summary>
        public const double DefaultOverlapScalerForAlignment = 1.2;
        #endregion


        #region Ctor-variants
        /// <summary>
        /// Tile set and image provider start as null and must be assigned before registering, or
        /// the image-provider precondition throws.
        /// </summary>
        public BorderOverlapAligner(BorderOverlapAlignerValidatorFactory overlapAlignerValidatorFactory, ILogger<BorderOverlapAligner> logger) : this(null, null, overlapAlignerValidatorFactory, logger)
        {
        }

        /// <summary>
        /// Full-blown ctor
        /// </summary>
        public BorderOverlapAligner(TileSet tileSet, ITileImageFactory tileImageProvider, BorderOverlapAlignerValidatorFactory overlapAlignerValidatorFactory, ILogger<BorderOverlapAligner> logger) : base(NameForDisplay, logger)
        {
            // Stored first because the validator creation below, and every later profile change,
            // depends on it.
            this.overlapAlignerValidatorFactory = overlapAlignerValidatorFactory;
            TileSet = tileSet;
            TileImageProvider = tileImageProvider;

            // No method has been set yet, so the detector is built from the field's default enum
            // value.
            ShiftDetector = CreateDefaultShiftDetector();

            // Kept in a typed field so its score and conflict validators can be tuned; the same
            // object is exposed as RegistrationValidator.
            validator = overlapAlignerValidatorFactory.Create();

            RegistrationValidator = validator;

            DoNotResetShiftDetector = false;

            // With a tile-set overlap of 100 pixels, the strips used for registration are 100 *
            // 1.2 = 120 pixels wide.
            ImageOverlapToTilesetOverlapRatio = DefaultOverlapScalerForAlignment;
        }

        private IImageShiftDetector CreateDefaultShiftDetector()
        {
            var shiftDetector = ShiftDetectorFactory.Create(shiftDetectionMethod); 
            // Defaults are applied only to these two detector types; any other type keeps the
            // factory's settings.
            if (shiftDetector is FftShiftDetector) SetDefaultsOnFftDetector(shiftDetector);
            if (shiftDetector is PyramidShiftDetector) SetDefaultsOnPyramidDetector(shiftDetector);
            return shiftDetector;
        }
        private static void SetDefaultsOnPyramidDetector(IImageShiftDetector shiftDetector)
        {
            var shiftDetectorPyramid = (PyramidShiftDetector)shiftDetector;

            shiftDetectorPyramid.EnableSubPixelAccuracy = false;
            shiftDetectorPyramid.ScoringMethod = ScoringMethod.QualityOfMatch;
            shiftDetectorPyramid.EnableEdgeEnhancement = false;
            shiftDetectorPyramid.EnableNoiseSuppression = false;

            // extra settings
            shiftDetectorPyramid.SearchMode = PyramidShiftDetector.SearchSpecifier.SearchRange;
            // A Rectangle spans X to X+Width, so this allows shifts from -100 to +100 pixels on
            // each axis.
            shiftDetectorPyramid.SearchRange = new Rectangle(-100, -100, 200, 200);
            shiftDetectorPyramid.MaximumPyramidLevels = 4;
            shiftDetectorPyramid.PyramidTopLevelMinimumDimension = 16;
            shiftDetectorPyramid.NumberOfCandidatesToEvaluate = 3;
            shiftDetectorPyramid.PyramidScaler = 2;
        }

        private static void SetDefaultsOnFftDetector(IImageShiftDetector shiftDetector)
        {
            var shiftDetectorFft = (FftShiftDetector)shiftDetector;

            shiftDetectorFft.CorrelationMetrics = FftShiftDetector.CorrelationMetricsType.CrossAndPhaseCorrelation;
            shiftDetectorFft.EnableDiagnostics = false;
            shiftDetectorFft.EnableCaching = false;
            shiftDetectorFft.NumberOfCandidatesToEvaluate = 12;// <12> would yield the best results;

            // SYSMAC-139 -- for IV600 data set,
            // running FFT-2D with non-Sub Pixel method, with all
            // different settings of CorrelationMethod (ChildGreenH, EdgeHorizontalH...);
            // the performance is best with the Default option.

            shiftDetectorFft.EnableEdgeEnhancement = false;
            shiftDetectorFft.EnableNoiseSuppression = false;
            shiftDetectorFft.NoiseSuppresionSigma = 0.5;

            shiftDetectorFft.EnableScoreCalculation = true;
            shiftDetectorFft.ScoringMethod = ScoringMethod.QualityOfMatch;
            shiftDetectorFft.EnableSubPixelAccuracy = false;

            shiftDetectorFft.WrapAroundProtection = FftShiftDetector.WrapAroundProtectionType.SmallestDimension;
        }

        #endregion

        #region Methods to set 'preferences' that correspond to known image source characteristics

        /// <summary>
        /// Each named profile maps to one branch of ApplyStitchingProfile; Default leaves the
        /// freshly built detector and validator untouched.
        /// </summary>
        public enum TypeOfImageDataType
        {
            Default = 0,
            LifeScience,
            RepetitiveStructures,
            OpticalImage
        }

        public TypeOfImageDataType TypeOfImageData
        {
            get { return typeOfImageData; }
            set
            {
                typeOfImageData = value;
                ApplyStitchingProfile(typeOfImageData);
            }
        }

        /// <summary>
        /// Writes one value to both the horizontal and vertical thresholds of the current
        /// validator; a later profile or method change replaces that validator.
        /// </summary>
        public void SetScoreThreshold(double scoreThreshold)
        {
            validator.ScoreValidator.ThresholdHorizontal = scoreThreshold;
            validator.ScoreValidator.ThresholdVertical = scoreThreshold;
        }
        /// <summary>
        /// Always starts from a new validator and a new default detector, so the profiles never
        /// stack: switching from OpticalImage to Default removes the edge enhancement again.
        /// </summary>
        private void ApplyStitchingProfile(TypeOfImageDataType profile)
        {
            validator = overlapAlignerValidatorFactory.Create();
            RegistrationValidator = validator;

            ShiftDetector = CreateDefaultShiftDetector();

            switch (profile)
            {
                case TypeOfImageDataType.Default:
                    // Do nothing for the default case
                    break;

                case TypeOfImageDataType.LifeScience:
                    validator.ScoreValidator.ThresholdHorizontal = 0.5;
                    validator.ScoreValidator.ThresholdVertical = 0.5;
                    // Pre-filtering options are set only when the detector supports them; other
                    // detectors get just the threshold change.
                    if (ShiftDetector is IPreFilteringDetector)
                    {
                        ((IPreFilteringDetector)ShiftDetector).EnableNoiseSuppression = true;
                        ((IPreFilteringDetector)ShiftDetector).NoiseSuppresionSigma = 0.5;
                    }
                    break;

                case TypeOfImageDataType.RepetitiveStructures:
                    // The score check is switched off for this profile, and the conflict
                    // validator's loop-error limit is set to 0.2.
                    validator.ScoreValidator.Enabled = false;
                    validator.ScoreValidator.ThresholdHorizontal = 0.95;
                    validator.ScoreValidator.ThresholdVertical = 0.95;
                    validator.RegistrationConflictValidator.MaximumLoopErrorInPercent = 0.2;
                    if (ShiftDetector is IPreFilteringDetector)
                    {
                        ((IPreFilteringDetector)ShiftDetector).EnableEdgeEnhancement = true;
                        ((IPreFilteringDetector)ShiftDetector).EdgeEnhancementSmoothingSigma = 1.0;
                    }
                    // This penalty mode can only be set on the FFT detector's score calculator,
                    // hence the extra type check.
                    if (ShiftDetector is FftShiftDetector)
                    {
                        ((FftShiftDetector)ShiftDetector).ScoreCalculator.ScorePenaltyForLargeShifts = ScoreCalculator.ScorePenaltyMode.ElongatedDirection;
                    }
                    break;

                case TypeOfImageDataType.OpticalImage:
                    validator.ScoreValidator.ThresholdHorizontal = 0.80;
                    validator.ScoreValidator.ThresholdVertical = 0.80;
                    if (ShiftDetector is IPreFilteringDetector)
                    {
                        ((IPreFilteringDetector)ShiftDetector).EnableEdgeEnhancement = true;
                        ((IPreFilteringDetector)ShiftDetector).EdgeEnhancementSmoothingSigma = 1.0;
                    }
                    break;

                // Reached only for values outside the four named members, such as an integer cast
                // to the enum.
                default:
                    throw new NotSupportedException("Unsupported stitching profile");
            }
        }
        #endregion

        #region Implementation - inherited from TileSetWorker

        /// <summary>
        /// Reset the underlying registration algorithm
        /// </summary>
        protected override void ResetInternals()
        {
            // Does not call the base implementation, so only the shift detector is reset here; the
            // validator is still reset in OnNewTileSet and ProcessTileSetPrepare.
            ShiftDetector.Reset();
        }

        #endregion

        #region Implementation - inherited from BaseRowByRowAligner

        /// <summary>
        /// Register image info for the specified tile, relative to the specified (adjacent) neighbor.
        /// </summary>
        protected override TileRegistration RegisterToNeighbor(RawImage tileImage, RawImage neighborImage, AdjacentPosition neighborLocation, Tile tile, Tile neighborTile)
        {
            // This nominal position, worked out from the tile size and the widened overlap, is
            // returned as a failed registration with score 0 when the strips have no real overlap.
            PointF predictedTileShiftInRefFrame = tile.ImageSize.CalcRelativePosition(neighborLocation, RegistrationOverlapX, RegistrationOverlapY);
            TileRegistration registration = new TileRegistration(
                fromTile: neighborTile,
                toTile: tile,
                shiftInTileFrameRefCenter: predictedTileShiftInRefFrame,
                confidenceScore: 0.0,
                registrationSucceeded: false);
            // The tile's strip lies on the side facing the neighbor, and the neighbor's strip on
            // the opposite side.
            Rectangle overlapRectTile = GetOverlappedImagePart(tileImage, neighborLocation);
            Rectangle overlapRectNeighbor = GetOverlappedImagePart(neighborImage, neighborLocation.GetOpposite());

            if (HasRealOverlap(overlapRectTile, overlapRectNeighbor))
            {
                // Offset of the neighbor strip's origin from the tile strip's origin. If the
                // strips start at (880,0) and (0,0) and the detected shift becomes (3,-2), the
                // stored shift is (883,-2).
                Point neighborOverlapPos = overlapRectNeighbor.Location.Subtract(overlapRectTile.Location);
                using (RawImage overlapTileImage = ImageCutter.GetImagePart(tileImage, overlapRectTile))
                using (RawImage overlapNeighborImage = ImageCutter.GetImagePart(neighborImage, overlapRectNeighbor))
                {
                    double confidenceScore = 0.0;
                    PointF registeredImageShift =
                        GetImageShift(overlapNeighborImage, overlapTileImage,
                            out confidenceScore).ToTileShift();
                    PointF tileShiftInRefFrame = ((PointF)neighborOverlapPos).Add(registeredImageShift);
                    registration = new TileRegistration(
                        fromTile: neighborTile,
                        toTile: tile,
                        shiftInTileFrameRefCenter: tileShiftInRefFrame,
                        confidenceScore: confidenceScore,
                        registrationSucceeded: true);
                }
            }

            return registration;
        }

        private bool HasRealOverlap(Rectangle overlapRectTile, Rectangle overlapRectNeighbor)
        {
            return !ImageCutter.IsEmptyOrZeroSize(overlapRectTile) && !ImageCutter.IsEmptyOrZeroSize(overlapRectNeighbor);
        }

        /// <summary>
        /// The neighbor strip is set as the reference image and the tile strip is measured against
        /// it, matching the fromTile and toTile order of the registration.
        /// </summary>
        private PointF GetImageShift(RawImage overlapNeighbor, RawImage overlapTile, out double confidenceScore)
        {
            ShiftDetector.ReferenceImage = overlapNeighbor;
            PointF shift = ShiftDetector.GetImageShift(overlapTile, out confidenceScore);

            if (!DoNotResetShiftDetector)
            {
                // reduce memory pressure - get rid of FftShiftDetector.ccoef and .reSampledImage
                ShiftDetector.Reset();
            }
            return shift;
        }

        /// <summary>
        /// The rectangle depends only on TileSet.TileSize and the widened overlaps, not on the
        /// image passed in, so every tile of the set gets the same strip for a given side.
        /// </summary>
        private Rectangle GetOverlappedImagePart(RawImage tileImage, AdjacentPosition imageSide)
        {
            var helper = new TileImageOverlapHelper(TileSet.TileSize, RegistrationOverlapX, RegistrationOverlapY);
            return helper.GetOverlap(imageSide);
        }

        /// <summary>
        /// For example, OverlapX 100 with ratio 1.2 gives 120; the Y overlap is worked out the same
        /// way.
        /// </summary>
        private double RegistrationOverlapX { get { return TileSet.OverlapX * ImageOverlapToTilesetOverlapRatio; } }

        private double RegistrationOverlapY { get { return TileSet.OverlapY * ImageOverlapToTilesetOverlapRatio; } }

        #endregion

        private const string NameForDisplay = "Border-overlap Tile Aligner";

        /// <summary>
        /// Replaced on every profile or method change, together with RegistrationValidator.
        /// </summary>
        private BorderOverlapAlignerValidator validator;
        private SupportedShiftDetectors shiftDetectionMethod;

        /// <summary>
        /// Starts as Default (0) until TypeOfImageData is set.
        /// </summary>
        private TypeOfImageDataType typeOfImageData;
    }
}
