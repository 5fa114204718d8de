/*
 * Estimates the translation between a reference image and a same-sized shifted image using FFT
 * cross-correlation, phase correlation, or both. Each image is recoded to 32-bit float, optionally
 * smoothed and edge-enhanced, and made zero-mean. It is then zero-padded against wrap-around and
 * transformed. The two spectra are multiplied and inverse-transformed into correlation surfaces,
 * and the peaks of these surfaces become shift candidates. Candidates are filtered by peak height
 * and range, joined by a zero-shift fallback, de-duplicated and optionally scored, and the best
 * one is returned. Intermediate images live in fields shared by these steps. Each is disposed once
 * neither caching nor the diagnostics view needs it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Rendario.Imaging;
using Rendario.Imaging.Math;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    /// <summary>
    /// Holds one reference image and its pipeline intermediates between calls to GetImageShift, so
    /// a detector instance carries state and is not meant to run two detections at once.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class FftShiftDetector : IImageShiftDetector, IPreFilteringDetector, IDisposable
    {
        /// <summary>
        /// Backing field for Ripl; it is disposed and set to null after almost every processing
        /// step, and the Ripl property creates a fresh instance on next use.
        /// </summary>
        private RIPL ripl;
        /// <summary>
        /// Integer position of the maximum in the most recently examined correlation surface. When
        /// both metrics run, the phase surface overwrites the cross one. It is kept after a
        /// detection only while diagnostics are enabled.
        /// </summary>
        private PointF maxPeak = Point.Empty;
        /// <summary>
        /// The peak search radius is the smaller reference dimension divided by this value, so
        /// peaks closer together than a tenth of the image suppress each other.
        /// </summary>
        private const int PeakFindRadiusFractionOfSmallestDimension = 10;

        private RawImage referenceImage;
        private RawImage shiftedImage;

        /// <summary>
        /// Reference-side intermediates: the filtered image, the zero-mean padded image and its
        /// spectrum. Only the spectrum can outlive a detection through caching; all three outlive
        /// it through diagnostics.
        /// </summary>
        private RawImage calcFilteredReferenceImg;
        private RawImage calcPreparedReferenceImg;
        private RawImage calcFftReferenceImg;

        private RawImage calcFilteredShiftedImg;
        private RawImage calcPreparedShiftedImg;
        private RawImage calcFftShiftedImg;

        /// <summary>
        /// Spectral product of both images, and the two spatial correlation surfaces derived from
        /// it.
        /// </summary>
        private RawImage calcFftCorrelationImage;
        private RawImage calcCrossCorrelationImage;
        private RawImage calcPhaseCorrelationImage;

        private WrapAroundProtectionType wrapAroundProtection;
        private bool enableNoiseSuppression;
        private double noiseSuppresionSigma = 1;
        /// <summary>
        /// Stored inverted, so the default false means scoring is requested.
        /// </summary>
        private bool disableScoreCalculationIfOneCandidate;
        private bool enableCaching;
        private bool enableEdgeEnhancement;
        private double edgeEnhancementSmoothingSigma = 1;

        private ScoringMethod scoringMethod;
        private RIPL Ripl
        {
            // Lazily recreates the processing object after NullifyAndDisposeRipl has released it.
            get { return ripl ?? (ripl = new RIPL()); }
        }
        /// <summary>
        /// Two candidates closer than a hundredth of a pixel on both axes count as the same shift.
        /// </summary>
        private const double PositionTolerance = 0.01;

        [Category("Performance")]
        [Description("Switch to enable or disable caching. Improves performance in situations where the same image is re-used, but costs additional memory.")]
        public bool EnableCaching
        {
            get { return enableCaching; }
            // Turning caching off releases cached spectra at once. Turning it on only takes effect
            // from the next detection.
            set
            {
                enableCaching = value;
                if (!enableCaching)
                {
                    ClearAllCachedImages();
                }
            }
        }

        [Category("Performance")]
        [Description("Switch to avoid the 'wrap around' errors caused by FFT's; turning off improves speed but increases risk of faulty shift detection")]
        public WrapAroundProtectionType WrapAroundProtection
        {
            get { return wrapAroundProtection; }
            // Padding changes the FFT size, so any cached spectrum computed under the old setting
            // no longer matches and is discarded.
            set
            {
                wrapAroundProtection = value;
                ClearAllCachedImages();
            }
        }

        [Category("Filtering")]
        [Description("Switch to suppress noise which may improve robustness at cost of accuracy (order of a pixel)")]
        public bool EnableNoiseSuppression
        {
            get { return enableNoiseSuppression; }
            // The filters run before the FFT, so any change here invalidates cached spectra. The
            // same holds for the three setters below.
            set
            {
                enableNoiseSuppression = value;
                ClearAllCachedImages();
            }
        }

        [Category("Filtering")]
        [Description("Strength of noise suprresion if enabled; this is actually the sigma in pixels of the Gaussian used for smoothing")]
        public double NoiseSuppresionSigma
        {
            get { return noiseSuppresionSigma; }
            set
            {
                noiseSuppresionSigma = value;
                ClearAllCachedImages();
            }
        }

        [Category("Filtering")]
        [Description("Switch for enhancing edges which may improve results at cost of speed")]
        public bool EnableEdgeEnhancement
        {
            get { return enableEdgeEnhancement; }
            set
            {
                enableEdgeEnhancement = value;
                ClearAllCachedImages();
            }
        }

        [Category("Filtering")]
        [Description("Strength of the smoothing (in pixels) when enhancing edges if enabled; this is actually the sigma in pixels of the Gaussian Derivative that is used to enhance the edges")]
        public double EdgeEnhancementSmoothingSigma
        {
            get { return edgeEnhancementSmoothingSigma; }
            set
            {
                edgeEnhancementSmoothingSigma = value;
                ClearAllCachedImages();
            }
        }

        [Category("Performance")]
        [Description("Switch for score calculation; turning off improves speed but than always a confidence score of 1 will be returned")]
        public bool EnableScoreCalculation
        {
            // Scoring cannot be switched off while several candidates, or both correlation
            // metrics, compete. For example, with the default of 3 candidates this getter returns
            // true whatever was set.
            get
            {
                if (NumberOfCandidatesToEvaluate > 1)
                    return true;

                if (CorrelationMetrics == CorrelationMetricsType.CrossAndPhaseCorrelation)
                    return true;

                return !disableScoreCalculationIfOneCandidate;
            }
            set { disableScoreCalculationIfOneCandidate = !value; }
        }

        [Category("Performance")]
        [Description("Number of potential good answers to evaluate. Improves outcome at cost of performance.")]
        public int NumberOfCandidatesToEvaluate { get; set; }

        [Category("Behavior")]
        [Description("Get access to the object that does the actual score calculation")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public ScoreCalculator ScoreCalculator { get; private set; }

        [Category("Behavior")]
        [Description("Switch to use (also) phase correlation, which may improve results on repetive structures but does not work well if there is much noise")]
        public CorrelationMetricsType CorrelationMetrics { get; set; }

        [Category("Behavior")]
        [Description("Switch that defines how score is calculated")]
        public ScoringMethod ScoringMethod
        {
            get { return scoringMethod; }
            // Each assignment replaces ScoreCalculator with a new instance, losing any settings
            // made on the previous one.
            set
            {
                scoringMethod = value;
                ScoreCalculator = ScoreCalculatorFactory.Create(scoringMethod);
            }
        }

        [Category("Diagnostics")]
        [Description("Switch for diagnostics and debugging purposed; when enabled, image processing steps are cached for inspection")]
        public bool EnableDiagnostics
        {
            get { return Diagnostics != null; }
            // A new diagnostics view is created on each enable. On disable, intermediates kept
            // only for inspection are released immediately.
            set
            {
                Diagnostics = value ? new CrossCorrelationDiagnostics(this) : null;

                if (!value)
                    CleanupAllResourcesWhenPossible();
            }
        }

        [Category("Diagnostics")]
        [Description("Access to the internal image processing steps (if diagnostics was enabled)")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public CrossCorrelationDiagnostics Diagnostics { get; private set; }

        public FftShiftDetector()
            : this(null)
        {
        }

        public FftShiftDetector(RawImage referenceImage)
        {
            // The reference is assigned before defaults are applied; the setters in
            // SetDefaultSwitches clear caches, but nothing has been computed yet.
            ReferenceImage = referenceImage;
            SetDefaultSwitches();
        }

        /// <summary>
        /// ScoringMethod must be assigned here because its setter is what creates the
        /// ScoreCalculator that CalculateScores uses.
        /// </summary>
        private void SetDefaultSwitches()
        {
            Diagnostics = null;
            EnableSubPixelAccuracy = false;
            WrapAroundProtection = WrapAroundProtectionType.SmallestDimension;
            EnableScoreCalculation = true;
            ScoringMethod = ScoringMethod.QualityOfMatch;
            EnableNoiseSuppression = false;
            NoiseSuppresionSigma = 1;
            EnableEdgeEnhancement = false;
            EdgeEnhancementSmoothingSigma = 1;
            CorrelationMetrics = CorrelationMetricsType.CrossAndPhaseCorrelation;
            NumberOfCandidatesToEvaluate = 3;
            EnableCaching = false;
        }

        public bool EnableSubPixelAccuracy { get; set; }

        public RawImage ReferenceImage
        {
            get { return referenceImage; }
            // Null is accepted and clears the reference. Any new image, even the same instance,
            // discards the reference spectrum and correlation caches.
            set
            {
                if (value != null)
                {
                    ShiftDetectorChecking.ThrowIfUnsupportedEncoding(value.Descriptor.Encoding);
                }

                referenceImage = value;
                ClearCachesReferenceImageChanged();
            }
        }

        private RawImage ShiftedImage
        {
            get { return shiftedImage; }
            // Every assignment discards the shifted spectrum, so the shifted image is preprocessed
            // and transformed anew on each detection.
            set
            {
                if(value != null)
                {
                    ShiftDetectorChecking.ThrowIfUnsupportedEncoding(value.Descriptor.Encoding);
                }

                shiftedImage = value;
                ClearCachesShiftedImageChanged();
            }
        }

        /// <summary>
        /// Requires a reference image of the same size as shiftedImage. It returns the winning
        /// shift and puts its score in confidenceScore; that score is 1 when scoring is off.
        /// </summary>
        public PointF GetImageShift(RawImage shiftedImage, out double confidenceScore)
        {
            ShiftDetectorChecking.ThrowIfNull(shiftedImage, "shiftedImage");
            ShiftDetectorChecking.ThrowIfNoReferenceImage(this);
            ShiftDetectorChecking.ThrowIfNotSameSizeAsReferenceImage(this, shiftedImage);

            // Assigning through the property clears stale shifted-side and correlation results
            // before the pipeline runs.
            ShiftedImage = shiftedImage;
            try
            {
                List<ShiftCandidate> candidates = CalculateShiftCandidates();

                if (EnableScoreCalculation)
                {
                    CalculateScores(candidates);
                }

                ShiftCandidate bestCandidate = SelectBestCandidate(candidates);

                confidenceScore = bestCandidate.Score;
                return bestCandidate.Shift;
            }
            finally
            {
                // Runs even when a step throws, so intermediates not needed for caching or
                // diagnostics are released either way.
                CleanupAllResourcesWhenPossible();
            }
        }

        /// <summary>
        /// Drops all intermediates and the reference. Afterwards GetImageShift throws until a new
        /// ReferenceImage is set.
        /// </summary>
        public void Reset()
        {
            ResetAllResources();
            referenceImage = null;
        }

        /// <summary>
        /// Builds the correlation spectrum once and derives candidate lists from it.
        /// Cross-correlation candidates come first, then phase-correlation ones, then the zero
        /// shift. That order decides which copy survives de-duplication.
        /// </summary>
        private List<ShiftCandidate> CalculateShiftCandidates()
        {
            // The reference spectrum is only recomputed when no cached one exists. With caching
            // enabled, several shifted images can be matched against one reference while its FFT
            // is computed only once.
            if (!HasReferenceImageCalculations)
            {
                calcFftReferenceImg = PreprocessAndCalculateReferenceImageFft();
            }

            if (!HasShiftedImageCalculations)
            {
                calcFftShiftedImg = PreprocessAndCalculateShiftedImageFft();
            }

            // The inputs are passed by reference but not replaced here; the calls below release
            // the two spectra unless caching or diagnostics keeps them.
            calcFftCorrelationImage = CalculateCorrelationFftImage(ref calcFftReferenceImg, ref calcFftShiftedImg);
            DisposeAndNullifyOnlyIfCachingAndDiagnosingDisabled(ref calcFftReferenceImg);
            DisposeAndNullifyOnlyIfCachingAndDiagnosingDisabled(ref calcFftShiftedImg);

            var candidates = new List<ShiftCandidate>();
            if (NeedCrossCorrelationImage())
            {
                List<ShiftCandidate> crossCorrelationCandidates = FindCandidatesViaCrossCorrelation();
                candidates.AddRange(crossCorrelationCandidates);
            }

            if (NeedPhaseCorrelationImage())
            {
                List<ShiftCandidate> phaseCorrelationCandidates = FindCandidatesViaPhaseCorrelation();
                candidates.AddRange(phaseCorrelationCandidates);
            }

            // to make sure an answer is always available, also add the answer 'no shift'
            ShiftCandidate defaultCandidate = new ShiftCandidate(new PointF(0,0), 0); 

            // The fallback has peak height 0 and is never put through the significance or range
            // filters, so it enters the list valid.
            candidates.Add(defaultCandidate);

            // If a correlation peak already produced the zero shift, this fallback copy is the one
            // removed, because later duplicates are dropped.
            RemoveDuplicateCandidates(candidates);

            DisposeAndNullifyOnlyIfDiagnosingDisabled(ref calcFftCorrelationImage);
            NullifyAndDisposeRipl();
            return candidates;
        }

        /// <summary>
        /// Walks backwards and removes each candidate that matches an earlier one within
        /// PositionTolerance, keeping first occurrences. For example, [(10,0), (0,0), (10.005,0),
        /// (0,0)] becomes [(10,0), (0,0)].
        /// </summary>
        private void RemoveDuplicateCandidates(List<ShiftCandidate> candidates)
        {
            for (int indexThis = candidates.Count - 1; indexThis >= 0; indexThis--)
            {
                ShiftCandidate candidateThis = candidates[indexThis];
                bool isDuplicate = false;
                
                for (int indexOther = 0; indexOther < indexThis; indexOther++)
                {
                    if (IsSamePosition(candidates[indexOther], candidateThis))
                    {
                        isDuplicate = true;
                        break;
                    }
                }
                if (isDuplicate)
                {
                    candidates.RemoveAt(indexThis);
                }
            }
        }

        private bool IsSamePosition(ShiftCandidate candidateA, ShiftCandidate candidateB)
        {
            return Math.Abs(candidateA.Shift.X - candidateB.Shift.X) < PositionTolerance &&
                   Math.Abs(candidateA.Shift.Y - candidateB.Shift.Y) < PositionTolerance;
        }

        /// <summary>
        /// Keeps a read-only clone of the correlation spectrum. After the IFFT the original is
        /// disposed and the clone takes its place, so the later phase step works on an image that
        /// was never passed to the IFFT call.
        /// </summary>
        private List<ShiftCandidate> FindCandidatesViaCrossCorrelation()
        {
            RawImage tempCorrelationImg = calcFftCorrelationImage.Clone(RawImage.Access.READONLY);

            calcCrossCorrelationImage = CalculateCrossCorrelationImage(ref calcFftCorrelationImage);
            List<ShiftCandidate> candidates = GetCandidates(calcCrossCorrelationImage);

            DisposeAndNullifyOnlyIfDiagnosingDisabled(ref calcCrossCorrelationImage);
            DisposeAndNullify(ref calcFftCorrelationImage);

            calcFftCorrelationImage = tempCorrelationImg;
            return candidates;
        }

        /// <summary>
        /// Runs after the cross-correlation step, and its normalization alters
        /// calcFftCorrelationImage in place.
        /// </summary>
        private List<ShiftCandidate> FindCandidatesViaPhaseCorrelation()
        {
            calcPhaseCorrelationImage = CalculatePhaseCorrelationImage(ref calcFftCorrelationImage);
            List<ShiftCandidate> candidates = GetCandidates(calcPhaseCorrelationImage);

            DisposeAndNullifyOnlyIfDiagnosingDisabled(ref calcPhaseCorrelationImage);

            return candidates;
        }

        private bool HasReferenceImageCalculations
        {
            get { return calcFftReferenceImg != null; }
        }

        private bool HasShiftedImageCalculations
        {
            get { return calcFftShiftedImg != null; }
        }


        /// <summary>
        /// Filter, then zero-mean and pad, then FFT. Each intermediate is released as soon as the
        /// next exists, unless diagnostics are on.
        /// </summary>
        private RawImage PreprocessAndCalculateShiftedImageFft()
        {
            calcFilteredShiftedImg = PreprocessImage(ShiftedImage);
            calcPreparedShiftedImg = PrepareForFft(calcFilteredShiftedImg);
            DisposeAndNullifyOnlyIfDiagnosingDisabled(ref calcFilteredShiftedImg);
            RawImage imageFft = CalculateFft(calcPreparedShiftedImg);
            DisposeAndNullifyOnlyIfDiagnosingDisabled(ref calcPreparedShiftedImg);
            NullifyAndDisposeRipl();

            return imageFft;
        }

        private RawImage PreprocessAndCalculateReferenceImageFft()
        {
            calcFilteredReferenceImg = PreprocessImage(ReferenceImage);
            calcPreparedReferenceImg = PrepareForFft(calcFilteredReferenceImg);
            DisposeAndNullifyOnlyIfDiagnosingDisabled(ref calcFilteredReferenceImg);
            RawImage imageFft = CalculateFft(calcPreparedReferenceImg);
            DisposeAndNullifyOnlyIfDiagnosingDisabled(ref calcPreparedReferenceImg);
            NullifyAndDisposeRipl();

            return imageFft;
        }

        private bool NeedCrossCorrelationImage()
        {
            return CorrelationMetrics == CorrelationMetricsType.CrossCorrelation
                   || CorrelationMetrics == CorrelationMetricsType.CrossAndPhaseCorrelation;
        }

        private bool NeedPhaseCorrelationImage()
        {
            return CorrelationMetrics == CorrelationMetricsType.PhaseCorrelation
                || CorrelationMetrics == CorrelationMetricsType.CrossAndPhaseCorrelation;
        }

        /// <summary>
        /// Combines the two spectra with the library's complex multiply; the order of arguments is
        /// kept the same as when the spectra were computed.
        /// </summary>
        private RawImage CalculateCorrelationFftImage(ref RawImage fftReferenceImg, ref RawImage fftShiftedImg)
        {
            RawImage correlationFft = Ripl.Complex.MultiplyCC(fftReferenceImg, fftShiftedImg);
            NullifyAndDisposeRipl();

            return correlationFft;
        }

        private RawImage CalculateCrossCorrelationImage(ref RawImage fftCorrelationImage)
        {
            RawImage correlationImage = Ripl.Transforms.IFFT(fftCorrelationImage, RIPL.IFFT_Mode.Default);
            NullifyAndDisposeRipl();
            return correlationImage;
        }

        /// <summary>
        /// Normalizes the spectrum to unit magnitude before inverting it, which turns the
        /// cross-correlation into a phase correlation.
        /// </summary>
        private RawImage CalculatePhaseCorrelationImage(ref RawImage fftCorrelationImage)
        {
            NormalizeForPhaseCorrelation(ref fftCorrelationImage);

            RawImage correlationImage = Ripl.Transforms.IFFT(fftCorrelationImage, RIPL.IFFT_Mode.Default);
            NullifyAndDisposeRipl();

            return correlationImage;
        }

        /// <summary>
        /// Divides every complex value by its own magnitude in place. For example, (3, 4) has
        /// magnitude 5 and becomes (0.6, 0.8).
        /// </summary>
        private unsafe void NormalizeForPhaseCorrelation(ref RawImage fftCrossCorrelation)
        {
            int width = fftCrossCorrelation.Descriptor.Width;
            int height = fftCrossCorrelation.Descriptor.Height;
            float epslonAbsolute = float.Epsilon;

            using (var surface = fftCrossCorrelation.GetWriteAccess<ComplexFloat>())
            {
                int strideY = fftCrossCorrelation.Descriptor.StrideY;
                byte* scanPtr = (byte*)((IntPtr)surface.Ptr(fftCrossCorrelation.Descriptor.Offset)).ToPointer();

                for (int y = 0; y < height; y++)
                {
                    float* linePtr = (float*)scanPtr;

                    for (int x = 0; x < width; x++)
                    {
                        float realPart = linePtr[0];
                        float imagPart = linePtr[1];
                        // Adding float.Epsilon keeps a zero value from dividing by zero; (0, 0)
                        // stays (0, 0).
                        float amplitude = (float)Math.Sqrt(realPart * realPart + imagPart * imagPart) + epslonAbsolute;

                        linePtr[0] = realPart / amplitude;
                        linePtr[1] = imagPart / amplitude;

                        // Each complex pixel is two consecutive floats, real then imaginary.
                        linePtr += 2;
                    }
                    // Rows are advanced by StrideY bytes rather than width × 8, so any row padding
                    // in the buffer is skipped.
                    scanPtr += strideY;
                }
            }
        }

        private RawImage CalculateFft(RawImage inputImage)
        {
            RawImage fftTransformedImage = Ripl.Transforms.FFT(inputImage,
                                                              RIPL.FFT_Mode.Forward,
                                                              RIPL.FFT_Window.None,
                                                              0.1);
            return fftTransformedImage;
        }

        /// <summary>
        /// Always returns a new float image and never alters the input. Each intermediate filter
        /// result is disposed once it has been replaced.
        /// </summary>
        private RawImage PreprocessImage(RawImage image)
        {
            RawImage result = Ripl.Conversions.Recode(image, 32, RawImage.Encoding.FLOATING);

            if (EnableNoiseSuppression)
            {
                RawImage smoothed = Ripl.Filters.Gauss(result, NoiseSuppresionSigma);
                result.Dispose();
                result = smoothed;
            }

            if (EnableEdgeEnhancement)
            {
                RawImage edgeEnhanced = Ripl.Filters.GaussDerivative(result, EdgeEnhancementSmoothingSigma);
                result.Dispose();
                result = edgeEnhanced;
            }

            return result;
        }

        /// <summary>
        /// Subtracting the mean first keeps a uniform brightness level from adding a broad
        /// correlation hump. Padding then adds zeros, which the zero-mean image blends with.
        /// </summary>
        private RawImage PrepareForFft(RawImage image)
        {
            RawImage preparedImage = SubtractAverage(image);

            if (WrapAroundProtection != WrapAroundProtectionType.None)
            {
                RawImage temp = preparedImage;
                preparedImage = ExtendImageToAvoidWrapAround(preparedImage);
                temp.Dispose();
            }

            return preparedImage;
        }

        private RawImage SubtractAverage(RawImage image)
        {
            double average = Ripl.Statistics.Mean(image);
            RawImage preparedImage = Ripl.Basic.Subtract(image, average);
            return preparedImage;
        }

        /// <summary>
        /// Returns a zero-filled image of up to twice the size. The doubled width or height is why
        /// CalculateShiftFromPeakPosition uses the correlation image's size rather than the
        /// reference size.
        /// </summary>
        private RawImage ExtendImageToAvoidWrapAround(RawImage image)
        {
            switch (WrapAroundProtection)
            {
                case WrapAroundProtectionType.BothDirections:
                    return PadOutBothDirections(image);
                case WrapAroundProtectionType.Horizontal:
                    return PadOutHorizontally(image);
                case WrapAroundProtectionType.Vertical:
                    return PadOutVertically(image);
                case WrapAroundProtectionType.SmallestDimension:
                    if (IsSquareShapedImage(image))
                    {
                        return PadOutBothDirections(image);
                    }
                    else
                    {
                        // A 100×300 image is padded to 200×300, and a 300×100 image to 300×200. A
                        // non-square image is padded only along its shorter side.
                        return SmallestDimensionIsHorizontal(image) ? PadOutHorizontally(image) : PadOutVertically(image);
                    }
                default:
                    // Reached only for None, which PrepareForFft never passes in, or for a value
                    // outside the enumeration.
                    throw new InvalidOperationException("error in code");
            }
        }

        /// <summary>
        /// Extends the image to twice its width and height, filling the added area with 0.
        /// </summary>
        private RawImage PadOutBothDirections(RawImage image)
        {
            Rectangle extendRectangle = new Rectangle(0, 0, image.Descriptor.Width * 2, image.Descriptor.Height * 2);
            return Ripl.Basic.Extend(image, extendRectangle, RIPL.BoundaryCondition.Zero, 0.0f);
        }

        private RawImage PadOutHorizontally(RawImage image)
        {
            Rectangle extendRectangle = new Rectangle(0, 0, image.Descriptor.Width * 2, image.Descriptor.Height);
            return Ripl.Basic.Extend(image, extendRectangle, RIPL.BoundaryCondition.Zero, 0.0f);
        }

        private RawImage PadOutVertically(RawImage image)
        {
            Rectangle extendRectangle = new Rectangle(0, 0, image.Descriptor.Width, image.Descriptor.Height * 2);
            return Ripl.Basic.Extend(image, extendRectangle, RIPL.BoundaryCondition.Zero, 0.0f);
        }

        private static bool SmallestDimensionIsHorizontal(RawImage image)
        {
            return image.Descriptor.Width < image.Descriptor.Height;
        }

        private static bool IsSquareShapedImage(RawImage image)
        {
            return image.Descriptor.Width == image.Descriptor.Height;
        }

        /// <summary>
        /// Collects up to NumberOfCandidatesToEvaluate local peaks plus the global maximum. The
        /// global maximum goes first and sets the height against which the others are judged.
        /// </summary>
        private List<ShiftCandidate> GetCandidates(RawImage correlationImage)
        {
            RIPL.Peak[] peaks = GetSubpixelPeaks(correlationImage);

            List<ShiftCandidate> candidates = CalculateShiftsFromPeaks(correlationImage, peaks);

            // Rounding happens before the maximum is inserted; the maximum comes from an integer
            // position and so is already whole.
            if(!EnableSubPixelAccuracy)
            {
                RoundPositions(candidates);
            }

            ShiftCandidate maxCandidate = GetMaximumAsMostLikelyCandidate(correlationImage);
            double maxPeakHeight = maxCandidate.PeakHeight;
            candidates.Insert(0, maxCandidate);
            FilterOutInsignificantPeaks(candidates, maxPeakHeight);
            FilterOutInsaneShifts(candidates);

            return candidates;
        }

        /// <summary>
        /// Only invalidates, never removes, so scoring and selection skip these candidates but they
        /// still count for de-duplication.
        /// </summary>
        private static void FilterOutInsignificantPeaks(List<ShiftCandidate> candidates, double maxPeakHeight)
        {
            foreach (ShiftCandidate candidate in candidates)
            {
                if (candidate.IsValid)
                {
                    candidate.IsValid = IsPeakSignificant(candidate, maxPeakHeight, PeakFilterSignificanceRatio);
                }
            }
        }

        private static bool IsPeakSignificant(ShiftCandidate candidate, double maxPeakHeight, double minimumRatio)
        {
            return candidate.PeakHeight >= maxPeakHeight * minimumRatio;
        }

        /// <summary>
        /// Shared by all instances and can be changed at runtime. With 0.3 and a maximum of 1000, a
        /// peak of 250 is invalidated and one of 300 is kept.
        /// </summary>
        public static double PeakFilterSignificanceRatio = 0.3;

        private void FilterOutInsaneShifts(List<ShiftCandidate> candidates)
        {
            foreach (ShiftCandidate candidate in candidates)
            {
                if (candidate.IsValid)
                {
                    candidate.IsValid = IsShiftInSaneRange(candidate);
                }
            }
        }

        /// <summary>
        /// Measured against the unpadded reference size. For a 200-pixel-wide reference, a shift of
        /// 150 passes and one of −200 is rejected.
        /// </summary>
        private bool IsShiftInSaneRange(ShiftCandidate candidate)
        {
            return Math.Abs(candidate.Shift.X) < ReferenceImage.Descriptor.Width &&
                Math.Abs(candidate.Shift.Y) < ReferenceImage.Descriptor.Height;
        }

        private static List<ShiftCandidate> CalculateShiftsFromPeaks(RawImage correlationImage, RIPL.Peak[] peaks)
        {
            var candidates = new List<ShiftCandidate>();
            foreach (RIPL.Peak peak in peaks)
            {
                var candidate = new ShiftCandidate(CalculateShiftFromPeakPosition(peak.Position, correlationImage), peak.Value);
                candidates.Add(candidate);
            }
            return candidates;
        }

        /// <summary>
        /// The radius keeps FindPeaks from reporting several maxima from one broad peak.
        /// </summary>
        private RIPL.Peak[] GetSubpixelPeaks(RawImage correlationImage)
        {
            int peakFindRadius = GetPeakFindRadius();
            return Ripl.Statistics.FindPeaks(correlationImage, NumberOfCandidatesToEvaluate, peakFindRadius);
        }

        private ShiftCandidate GetMaximumAsMostLikelyCandidate(RawImage correlationImage)
        {
            double peakHeight;
            maxPeak = (PointF)DetermineMaximumPeak(correlationImage, out peakHeight);
            return new ShiftCandidate(CalculateShiftFromPeakPosition(maxPeak, correlationImage), peakHeight);
        }

        /// <summary>
        /// For example, a 640×480 reference gives 480 / 10 = 48 by integer division. Any dimension
        /// under 10 gives 0.
        /// </summary>
        private int GetPeakFindRadius()
        {
            return Math.Min(ReferenceImage.Descriptor.Width, ReferenceImage.Descriptor.Height) / PeakFindRadiusFractionOfSmallestDimension;
        }

        private Point DetermineMaximumPeak(RawImage correlationImage, out double height)
        {
            Point position = Ripl.Statistics.MaximumPosition(correlationImage);
            height = Ripl.Statistics.Maximum(correlationImage);
            return position;
        }

        /// <summary>
        /// A correlation index past the half-size stands for a negative offset. With a padded width
        /// of 400, a peak at X = 390 becomes 390 − 400 = −10 and is then negated to 10. A peak at X
        /// = 30 yields −30.
        /// </summary>
        private static PointF CalculateShiftFromPeakPosition(PointF maxPos, RawImage correlationImage)
        {
            var shift = new PointF(maxPos.X, maxPos.Y);

            // correct for 'wrap around' effects in FFT's
            int width = correlationImage.Descriptor.Width;
            int height = correlationImage.Descriptor.Height;
            if (maxPos.X > width / 2)
            {
                shift.X -= width;
            }

            if (maxPos.Y > height / 2)
            {
                shift.Y -= height;
            }

            // when moving the right image to the right, then scene/reference shifts to the left;
            // so scene-shift is negative of right-shift
            shift.X = -shift.X;
            shift.Y = -shift.Y;
            return shift;
        }

        /// <summary>
        /// Snaps each shift to the nearest whole pixel in place; ShiftCandidate is a class, so the
        /// list entries themselves change.
        /// </summary>
        private static void RoundPositions(List<ShiftCandidate> candidates)
        {
            foreach (ShiftCandidate candidate in candidates)
            {
                candidate.Shift = Point.Round(candidate.Shift);
            }
        }

        /// <summary>
        /// Without scoring, the first candidate is taken, which is the cross-correlation maximum
        /// or, for phase-only runs, the phase maximum, and it is given score 1. With scoring, the
        /// highest-scored valid candidate wins, and the first entry after sorting is used only if
        /// none is valid.
        /// </summary>
        private ShiftCandidate SelectBestCandidate(List<ShiftCandidate> candidates)
        {
            if (!EnableScoreCalculation)
            {
                candidates[0].Score = 1;
                return candidates[0];
            }

            // Invalid candidates keep the initial score of 0, so they sort among the lowest-scored
            // entries.
            SortCandidatesByScoreDescending(candidates);

            ShiftCandidate bestCandidate = candidates[0]; // default best
            foreach (ShiftCandidate candidate in candidates)
            {
                if (candidate.IsValid)
                {
                    bestCandidate = candidate;
                    break;
                }
            }

            return bestCandidate;
        }

        /// <summary>
        /// Comparison reversed so higher scores come first; equal scores compare as 0, and
        /// List.Sort does not keep their original order.
        /// </summary>
        private void SortCandidatesByScoreDescending(List<ShiftCandidate> candidates)
        {
            candidates.Sort((a, b) =>
                                a.Score < b.Score ? 1 :
                                a.Score > b.Score ? -1 :
                                0);
        }

        /// <summary>
        /// Gives the calculator both images, scores only valid candidates, then resets the
        /// calculator so it holds no image references between detections.
        /// </summary>
        private void CalculateScores(List<ShiftCandidate> candidates)
        {
            ScoreCalculator.ReferenceImage = ReferenceImage;
            ScoreCalculator.ShiftedImage = ShiftedImage;

            foreach (ShiftCandidate candidate in candidates)
            {
                if (candidate.IsValid)
                {
                    candidate.Score = ScoreCalculator.Calculate(candidate.Shift);
                }
            }
            ScoreCalculator.Reset();
        }

        /// <summary>
        /// Used when a filtering or padding setting changes; every field is cleared, though with
        /// diagnostics on the images are dropped without being disposed.
        /// </summary>
        private void ClearAllCachedImages()
        {
            ResetShiftedImageCalculations();
            ResetReferenceImageCalculations();
            ResetCrossCorrelationCalculations();
        }

        private void ClearCachesReferenceImageChanged()
        {
            ResetReferenceImageCalculations();
            ResetCrossCorrelationCalculations();
        }

        private void ClearCachesShiftedImageChanged()
        {
            ResetShiftedImageCalculations();
            ResetCrossCorrelationCalculations();
        }

        /// <summary>
        /// Post-detection cleanup: releases only what neither caching nor diagnostics still needs,
        /// unlike the Reset… methods, which always clear the fields.
        /// </summary>
        private void CleanupAllResourcesWhenPossible()
        {
            NullifyAndDisposeRipl();
            CleanupShiftedImageCalculationsWhenPossible();
            CleanupReferenceImageCalculationsWhenPossible();
            CleanupCrossCorrelationCalculationsWhenPossible();
        }

        /// <summary>
        /// The final step clears the shifted image field, which this detector never disposes, along
        /// with the intermediate fields already emptied above.
        /// </summary>
        private void ResetAllResources()
        {
            NullifyAndDisposeRipl();
            ResetShiftedImageCalculations();
            ResetReferenceImageCalculations();
            ResetCrossCorrelationCalculations();
            NullifyAllImagesExceptReferenceImage();
        }

        private void CleanupShiftedImageCalculationsWhenPossible()
        {
            DisposeAndNullifyOnlyIfDiagnosingDisabled(ref calcFilteredShiftedImg);
            DisposeAndNullifyOnlyIfDiagnosingDisabled(ref calcPreparedShiftedImg);
            DisposeAndNullifyOnlyIfCachingAndDiagnosingDisabled(ref calcFftShiftedImg);
        }

        private void ResetShiftedImageCalculations()
        {
            NullifyImageAndAlsoDisposeIfDiagnosingDisabled(ref calcFilteredShiftedImg);
            NullifyImageAndAlsoDisposeIfDiagnosingDisabled(ref calcPreparedShiftedImg);
            NullifyImageAndAlsoDisposeIfDiagnosingDisabled(ref calcFftShiftedImg);
        }

        private void CleanupReferenceImageCalculationsWhenPossible()
        {
            DisposeAndNullifyOnlyIfDiagnosingDisabled(ref calcFilteredReferenceImg);
            DisposeAndNullifyOnlyIfDiagnosingDisabled(ref calcPreparedReferenceImg);
            DisposeAndNullifyOnlyIfCachingAndDiagnosingDisabled(ref calcFftReferenceImg);
        }

        private void ResetReferenceImageCalculations()
        {
            NullifyImageAndAlsoDisposeIfDiagnosingDisabled(ref calcFilteredReferenceImg);
            NullifyImageAndAlsoDisposeIfDiagnosingDisabled(ref calcPreparedReferenceImg);
            NullifyImageAndAlsoDisposeIfDiagnosingDisabled(ref calcFftReferenceImg);
        }

        /// <summary>
        /// The spectral product is always cleared here, while the two correlation surfaces survive
        /// when caching or diagnostics is on. maxPeak is kept only for diagnostics.
        /// </summary>
        private void CleanupCrossCorrelationCalculationsWhenPossible()
        {
            NullifyImageAndAlsoDisposeIfDiagnosingDisabled(ref calcFftCorrelationImage);
            DisposeAndNullifyOnlyIfCachingAndDiagnosingDisabled(ref calcCrossCorrelationImage);
            DisposeAndNullifyOnlyIfCachingAndDiagnosingDisabled(ref calcPhaseCorrelationImage);
            if (!EnableDiagnostics)
            {
                maxPeak = PointF.Empty;
            }
        }

        private void ResetCrossCorrelationCalculations()
        {
            NullifyImageAndAlsoDisposeIfDiagnosingDisabled(ref calcFftCorrelationImage);
            NullifyImageAndAlsoDisposeIfDiagnosingDisabled(ref calcCrossCorrelationImage);
            NullifyImageAndAlsoDisposeIfDiagnosingDisabled(ref calcPhaseCorrelationImage);
            maxPeak = PointF.Empty;
        }

        /// <summary>
        /// Keeps an intermediate alive while diagnostics are on, so CrossCorrelationDiagnostics can
        /// still show it.
        /// </summary>
        private void DisposeAndNullifyOnlyIfDiagnosingDisabled(ref RawImage image)
        {
            if (!EnableDiagnostics)
            {
                DisposeAndNullify(ref image);
            }
        }

        /// <summary>
        /// Keeps an image alive if it may be reused by caching or shown by diagnostics.
        /// </summary>
        private void DisposeAndNullifyOnlyIfCachingAndDiagnosingDisabled(ref RawImage image)
        {
            if (!EnableCaching && !EnableDiagnostics)
            {
                DisposeAndNullify(ref image);
            }
        }

        private static void DisposeAndNullify(ref RawImage image)
        {
            if (image != null)
            {
                image.Dispose();
            }
            image = null;
        }

        /// <summary>
        /// Unlike the helpers above, this always clears the field. With diagnostics on, the image
        /// is dropped without being disposed.
        /// </summary>
        private void NullifyImageAndAlsoDisposeIfDiagnosingDisabled(ref RawImage image)
        {
            if (!EnableDiagnostics)
            {
                DisposeAndNullify(ref image);
            }
            image = null;
        }

        /// <summary>
        /// Sets fields to null without disposing; callers release the intermediates first.
        /// </summary>
        private void NullifyAllImagesExceptReferenceImage()
        {
            shiftedImage = null;
            calcFilteredReferenceImg = null;
            calcPreparedReferenceImg = null;
            calcFftReferenceImg = null;
            calcFilteredShiftedImg = null;
            calcPreparedShiftedImg = null;
            calcFftShiftedImg = null;
            calcFftCorrelationImage = null;
            calcCrossCorrelationImage = null;
            calcPhaseCorrelationImage = null;
        }

        private void NullifyAndDisposeRipl()
        {
            if (ripl != null)
            {
                ripl.Dispose();
                ripl = null;
            }
        }

        /// <summary>
        /// Runs the same cleanup as Dispose if the object was never disposed explicitly.
        /// </summary>
        ~FftShiftDetector()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed;
        /// <summary>
        /// Turns off diagnostics and writes the caching field directly, bypassing its setter, so
        /// the cleanup that follows disposes every intermediate. The disposed flag makes repeated
        /// calls do nothing. The reference and shifted images themselves are not disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                Diagnostics = null;
                enableCaching = false;
                CleanupAllResourcesWhenPossible();
            }

            disposed = true;
        }

        /// <summary>
        /// Selects which correlation surfaces produce candidates. With both, cross-correlation
        /// candidates are listed ahead of phase ones.
        /// </summary>
        public enum CorrelationMetricsType
        {
            CrossCorrelation = 0,
            PhaseCorrelation = 1,
            CrossAndPhaseCorrelation = 2
        }

        /// <summary>
        /// Chooses along which axes the images are zero-padded to twice their size before the FFT.
        /// SmallestDimension pads both when square, otherwise only the shorter side.
        /// </summary>
        public enum WrapAroundProtectionType
        {
            None,
            BothDirections,
            Horizontal,
            Vertical,
            SmallestDimension
        }

        /// <summary>
        /// Mutable so that the filters, rounding and scoring can update list entries in place.
        /// Every candidate starts valid with score 0.
        /// </summary>
        private class ShiftCandidate
        {
            public PointF Shift;
            public double PeakHeight;
            public bool IsValid;
            public double Score;

            public ShiftCandidate(PointF shift, double peakHeight)
            {
                Shift = shift;
                PeakHeight = peakHeight;
                IsValid = true;
                Score = 0;
            }

            public override string ToString()
            {
                return string.Format("Shift = {0}; Height = {1}; Score = {2}; Valid = {3}",
                    Shift.ToString(),
                    PeakHeight.ToString("0"),
                    Score.ToString("0.0000"),
                    IsValid.ToString());
            }
        }

        /// <summary>
        /// Read-only window onto the parent's live fields, showing whatever intermediates the
        /// disposal rules have left in place at the moment of access.
        /// </summary>
        public class CrossCorrelationDiagnostics
        {
            private readonly FftShiftDetector parent;

            internal CrossCorrelationDiagnostics(FftShiftDetector parentToExpose)
            {
                parent = parentToExpose;
            }

            public RawImage ReferenceImage
            {
                get { return parent.ReferenceImage; }
            }

            public RawImage ShiftedImage
            {
                get { return parent.ShiftedImage; }
            }

            public RawImage CrossCorrelationImage
            {
                get { return parent.calcCrossCorrelationImage; }
            }

            public RawImage PhaseCorrelationImage
            {
                get { return parent.calcPhaseCorrelationImage; }
            }

            public RawImage CalcFilteredReferenceImage
            {
                get { return parent.calcFilteredReferenceImg; }
            }

            public RawImage CalcPreparedReferenceImageForFft
            {
                get { return parent.calcPreparedReferenceImg; }
            }

            public RawImage CalcFilteredShiftedImage
            {
                get { return parent.calcFilteredShiftedImg; }
            }

            public RawImage CalcPreparedShiftedImageForFft
            {
                get { return parent.calcPreparedShiftedImg; }
            }

            /// <summary>
            /// The integer position of the maximum in the last correlation surface examined, before
            /// the wrap-around correction and negation.
            /// </summary>
            public PointF MaxPeak
            {
                get { return parent.maxPeak; }
            }
        }
    }

}
