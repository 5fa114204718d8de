using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using Rendario.Imaging;

namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    /// <summary>
    /// Base class for calculating cross correlation scores (product or difference) for a specific shift.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public abstract class ScoreCalculator : IDisposable
    {
        /// <summary>
        /// Created lazily by the Ripl property, and released by Reset or Dispose.
        /// </summary>
        private RIPL ripl;
        private bool disposed;

        /// <summary>
        /// How to penalize larger shifts (bias for smaller shifts)
        /// </summary>
        public enum ScorePenaltyMode
        {
            /// <summary>
            /// No bias inserted
            /// </summary>
            None,

            /// <summary>
            /// Larger horizontal shifts penalized
            /// </summary>
            Horizontal,

            /// <summary>
            /// Larger vertical shifts penalized
            /// </summary>
            Vertical,

            /// <summary>
            /// Both
            /// </summary>
            Both,

            /// <summary>
            /// Adapt direction to the elongated direction of the image being analyzed
            /// </summary>
            ElongatedDirection
        }

        /// <summary>
        /// How to drop off the cost (for shifts from 1 and up to shiftRatio)
        /// </summary>
        public enum FallOffType
        {
            /// <summary>
            /// Penalty grows lineary with each shifted pixel
            /// </summary>
            Linear,

            /// <summary>
            /// Penalty grows with the square root of each pixel
            /// </summary>
            SquareRoot
        }

        /// <summary>
        /// Get or set the reference image to be compared with.
        /// </summary>
        public RawImage ReferenceImage { get; set; }

        /// <summary>
        /// Get or set the image to be shifted.
        /// </summary>
        public RawImage ShiftedImage { get; set; }

        /// <summary>
        /// Set if large shifts should get a score penalty (favoring the smaller shifts)
        /// </summary>
        [Category("Tuning"),
        Description("Set if large shifts should get a score penalty (favoring small shifts)")]
        public ScorePenaltyMode ScorePenaltyForLargeShifts { get; set; }

        /// <summary>
        /// The strength of the penalty for larger shifts (if enabled)
        /// </summary>
        [Category("Tuning"),
        Description("The strength of the penalty for larger shifts (if enabled)")]
        public FallOffType ScorePenaltyForLargeShiftsStrength { get; set; }

        /// <summary>
        /// Enable or disable gaussian blurring for noise reduction
        /// </summary>
        [Category("Tuning"),
        Description("Enable or disable gaussian blurring for noise reduction")]
        public bool PreGaussianBlurEnabled { get; set; }

        /// <summary>
        /// Strength of gaussian blur - if enabled
        /// </summary>
        [Category("Tuning"),
        Description("Strength of gaussian blur - if enabled")]
        public double PreGaussianBlurSigma { get; set; }

        /// <summary>
        /// Get a RIPL object for calculations
        /// </summary>
        protected RIPL Ripl
        {
            get
            {
                if (ripl == null)
                {
                    ripl = new RIPL();
                }
                return ripl;
            }
        }        

        /// <summary>
        /// Initializes a new instance of ScoreCalculator, setting default values for properties.
        /// </summary>
        protected ScoreCalculator()
        {
            PreGaussianBlurEnabled = true;
            PreGaussianBlurSigma = 0.5;
            ScorePenaltyForLargeShifts = ScorePenaltyMode.None;
            ScorePenaltyForLargeShiftsStrength = FallOffType.Linear;
        }               

        /// <summary>
        /// Clear current stored images
        /// </summary>
        public void Reset()
        {
            ReferenceImage = null;
            ShiftedImage   = null;

            if (ripl != null)
            {
                ripl.Dispose();
                ripl = null;
            }
        }

        /// <summary>
        /// Calculate scoring for a specific shift.
        /// </summary>
        /// <param name="shift">The shift whose score is to be calculated.</param>
        /// <returns>The score of a specific shift.</returns>
        public double Calculate(PointF shift)
        {
            ThrowIfEitherImageIsNull();

            RawImage matchingPartReferenceImage = null;
            RawImage matchingPartShiftedImage   = null;
            double   score                      = 0.0;
            // Overlap rectangles use the rounded shift, while the penalty below uses the unrounded
            // one.
            var      shiftPoint                 = Point.Round(shift);

            // With no overlap the score stays 0 and no penalty is applied.
            if (GetMatchingAreas(shiftPoint, out matchingPartReferenceImage, out matchingPartShiftedImage))
            {
                // Blurring works on the copied overlap areas, never on ReferenceImage or
                // ShiftedImage themselves.
                PreFilterImagesInPlace(ref matchingPartReferenceImage, ref matchingPartShiftedImage);
                score = CalculateScore(matchingPartReferenceImage, matchingPartShiftedImage);
                var penaltyMultiplier = GetScorePenalty(matchingPartShiftedImage, shift);
                score *= penaltyMultiplier;

                // The copies made by GetMatchingAreas are owned here and disposed after scoring.
                if (matchingPartReferenceImage != null)
                    matchingPartReferenceImage.Dispose();

                if (matchingPartShiftedImage != null)
                    matchingPartShiftedImage.Dispose();
            }

            return score;
        }

        private void PreFilterImagesInPlace(ref RawImage matchingPartReferenceImage, ref RawImage matchingPartShiftedImage)
        {
            if (PreGaussianBlurEnabled)
            {
                BlurrInPlace(ref matchingPartReferenceImage);
                BlurrInPlace(ref matchingPartShiftedImage);
            }
            return;
        }

        /// <summary>
        /// Floating-point images are blurred in place on the copy. Other encodings produce a new
        /// image, and the copy is disposed and replaced through the ref parameter.
        /// </summary>
        private void BlurrInPlace(ref RawImage image)
        {
            if (image.Descriptor.Encoding == RawImage.Encoding.FLOATING)
            {
                Ripl.Filters.Gauss(image, PreGaussianBlurSigma, image);
            }
            else
            {
                var blurred = Ripl.Filters.Gauss(image, PreGaussianBlurSigma);
                image.Dispose();
                image = blurred;
            }
        }

        private void ThrowIfEitherImageIsNull()
        {
            if (this.ReferenceImage == null || this.ShiftedImage == null)
            {
                throw new InvalidOperationException("None of ReferenceImage and ShiftedImage can be null");
            }
        }

        /// <summary>
        /// The result multiplies the raw score: 1 means no penalty, and smaller values penalise
        /// larger shifts.
        /// </summary>
        private double GetScorePenalty(RawImage matchingPartShiftedImage, PointF shift)
        {
            if(ScorePenaltyForLargeShifts == ScorePenaltyMode.None)
                return 1;

            var actualPenaltyMode = GetPenaltyDirection();
            var shiftRatio        = GetShiftToImageSizeRatio(actualPenaltyMode, shift, matchingPartShiftedImage);
            return GetPenalty(shiftRatio);
        }

        /// <summary>
        /// Linear example: a ratio of 0.75 stays 0.75. SquareRoot gives about 0.866, a milder
        /// penalty.
        /// </summary>
        private double GetPenalty(double shiftToSizeRatio)
        {
            double valueAfterFallOff = shiftToSizeRatio;
            switch (ScorePenaltyForLargeShiftsStrength)
            {
                case FallOffType.Linear:
                    valueAfterFallOff = shiftToSizeRatio;
                    break;

                case FallOffType.SquareRoot:
                    valueAfterFallOff = Math.Sqrt(shiftToSizeRatio);
                    break;

                // Reached only for values outside the declared FallOffType members.
                default:
                    throw new NotSupportedException("Unsupported fall off type");
            }

            return valueAfterFallOff;
        }

        private double GetShiftToImageSizeRatio(ScorePenaltyMode actualPenaltyMode, PointF shift, RawImage matchingPartShiftedImage)
        {
            double result = 1;
            switch (actualPenaltyMode)
            {
                case ScorePenaltyMode.Horizontal:
                    result = GetHorizontalShiftRatio(shift);
                    break;

                case ScorePenaltyMode.Vertical:
                    result = GetVerticalShiftRatio(shift);
                    break;

                case ScorePenaltyMode.Both:
                    result = GetSizeRatio(matchingPartShiftedImage);
                    break;

                case ScorePenaltyMode.None:
                default:
                    result = 1.0;
                    break;
            }
            return result;
        }

        /// <summary>
        /// ElongatedDirection is resolved from the reference image: wider gives Horizontal, taller
        /// gives Vertical, and square gives Both.
        /// </summary>
        private ScorePenaltyMode GetPenaltyDirection()
        {
            var result = ScorePenaltyForLargeShifts;
            if(result == ScorePenaltyMode.ElongatedDirection)
            {
                if (IsElongatedInHorizontalDirection(ReferenceImage))
                    result = ScorePenaltyMode.Horizontal;
                else if (IsElongatedInVerticalDirection(ReferenceImage))
                    result = ScorePenaltyMode.Vertical;
                else
                    result = ScorePenaltyMode.Both;
            }
            return result;
        }

        private static bool IsElongatedInHorizontalDirection(RawImage image)
        {
            return image.Descriptor.Width > image.Descriptor.Height;
        }

        private static bool IsElongatedInVerticalDirection(RawImage image)
        {
            return image.Descriptor.Height > image.Descriptor.Width;
        }

        /// <summary>
        /// Overlap area relative to the full reference area. Calculate passes the shifted image's
        /// overlap here, so a 90x75 overlap of a 100x80 reference gives 6750/8000 = 0.84375.
        /// </summary>
        private double GetSizeRatio(RawImage matchingPartReferenceImage)
        {
            var refImageArea      = ReferenceImage.Descriptor.Width * ReferenceImage.Descriptor.Height;
            var translatedPicArea = matchingPartReferenceImage.Descriptor.Width * matchingPartReferenceImage.Descriptor.Height;
            return translatedPicArea / (double)refImageArea;
        }

        /// <summary>
        /// Fraction of the width still overlapping. Width 100 with shift.X of -25 gives 0.75. The
        /// result turns negative once |shift.X| exceeds the width.
        /// </summary>
        private Double GetHorizontalShiftRatio(PointF shift)
        {
            return (ReferenceImage.Descriptor.Width - Math.Abs(shift.X)) / ReferenceImage.Descriptor.Width;
        }

        private double GetVerticalShiftRatio(PointF shift)
        {
            return (ReferenceImage.Descriptor.Height - Math.Abs(shift.Y)) / ReferenceImage.Descriptor.Height;
        }

        private bool GetMatchingAreas(Point shift, out RawImage matchedAreaInRefImg, out RawImage matchedAreaInShiftedImg)
        {
            matchedAreaInRefImg = null;
            matchedAreaInShiftedImg = null;

            Rectangle rectInReferenceImage;
            Rectangle rectInShiftedImage;
            var intersection = GetMatchingRects(shift, out rectInReferenceImage, out rectInShiftedImage);
            if (intersection)
            {
                matchedAreaInRefImg = Ripl.Conversions.Copy(ReferenceImage, rectInReferenceImage);
                matchedAreaInShiftedImg = Ripl.Conversions.Copy(ShiftedImage, rectInShiftedImage);
                // Copy results are checked, and a null copy is treated as no overlap.
                intersection = (matchedAreaInShiftedImg != null) && (matchedAreaInRefImg != null);
            }

            return intersection;
        }        

        /// <summary>
        /// The shifted image is placed at (-shift.X, -shift.Y) in reference coordinates. Example:
        /// 100x80 images with shift (10,5) give (0,0,90,75) in the reference, and then, with the
        /// reference placed at (10,5), (10,5,90,75) in the shifted image.
        /// </summary>
        private bool GetMatchingRects(Point shift, out Rectangle matchedAreaInRefImg, out Rectangle matchedAreaInShiftedImg)
        {
            matchedAreaInRefImg     = Rectangle.Empty;
            matchedAreaInShiftedImg = Rectangle.Empty;

            var refImageRect     = new Rectangle( 0       ,  0       , ReferenceImage.Descriptor.Width, ReferenceImage.Descriptor.Height);
            var shiftedImageRect = new Rectangle(-shift.X , -shift.Y , ShiftedImage.Descriptor.Width  , ShiftedImage.Descriptor.Height);

            bool intersection = refImageRect.IntersectsWith(shiftedImageRect);

            if (intersection)
            {
                matchedAreaInRefImg = Rectangle.Intersect(refImageRect, shiftedImageRect);
                refImageRect.Location = new Point(shift.X, shift.Y);
                shiftedImageRect.Location = new Point(0, 0);
                matchedAreaInShiftedImg = Rectangle.Intersect(shiftedImageRect, refImageRect);
            }

            return intersection;
        }

        #region IDisposable

        /// <summary>
        /// Implements IDisposable::Dispose to support using-block.
        /// Derived classes can override this method to better handle releasing resources.
        /// </summary>
        public void Dispose()
        {
            // Guarded so OnDispose(true) runs at most once.
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Override this method to better handle releasing resources.
        /// </summary>
        /// <param name="disposing">If true, Dispose() was called (dispose managed and unmanaged resourches).
        /// If false, the destructor was called (dispose only unmanaged resources).</param>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (ripl != null)
                {
                    ripl.Dispose();
                    ripl = null;
                }
            }
        }                

        /// <summary>
        /// Destructor
        /// </summary>
        ~ScoreCalculator()
        {
            // OnDispose(false) releases nothing in this base class; derived overrides decide what
            // unmanaged cleanup happens here.
            OnDispose(false);
        }

        #endregion

        /// <summary>
        /// Derived classes should implement calculation of scoring here.
        /// </summary>
        /// <param name="matchingPartReferenceImage">Reference image</param>
        /// <param name="matchingPartShiftedImage">Shifted image</param>
        /// <returns>A score indication how well the images cross correlate.</returns>
        protected abstract double CalculateScore(RawImage matchingPartReferenceImage, RawImage matchingPartShiftedImage);
    }
}
