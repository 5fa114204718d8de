using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Rendario.Imaging;
using Rendario.Stitching.Types;
using System.ComponentModel;

namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    /// <summary>
    /// Image shift detection algorithm which uses pyramidial reduction of the
    /// search space.
    /// </summary>
    public class PyramidShiftDetector: IImageShiftDetector, IPreFilteringDetector, IDisposable
    {
        #region Members
        RawImage referenceImage;
        RawImage shiftedImage;
        double noiseSuppresionSigma = 1;
        double edgeEnhancementSmoothingSigma = 1;
        bool enableNoiseSuppression;
        bool enableEdgeEnhancement;
        int pyramidScaler = 2;
        int? maxPyramidLevels;
        int pyramidTopLevelMinDimension = 4;
        double searchRatioX = 1.0;
        double searchRatioY = 1.0;
        #endregion

        #region Public properties
        
        /// <summary>
        /// Switch to suppress noise which may improve robustness at cost of accuracy (order of a pixel)
        /// </summary>
        [Category("Filtering")]
        [Description("Switch to suppress noise which may improve robustness at cost of accuracy (order of a pixel)")]
        public bool EnableNoiseSuppression
        {
            get
            {
                return enableNoiseSuppression;
            }
            set
            {
                enableNoiseSuppression = value;
                // The pyramids cache filtered and scaled images, so every setting that feeds
                // CreatePyramid discards them. The next GetImageShift then rebuilds.
                ClearPyramids();
            }
        }

        /// <summary>
        /// Strength of noise suprresion if enabled; this is actually the sigma in pixels of the Gaussian used for smoothing
        /// </summary>
        [Category("Filtering")]
        [Description("Strength of noise suprresion if enabled; this is actually the sigma in pixels of the Gaussian used for smoothing")]
        public double NoiseSuppresionSigma
        {
            get
            {
                return noiseSuppresionSigma;
            }
            set
            {
                noiseSuppresionSigma = value;
                ClearPyramids();
            }
        }

        /// <summary>
        /// Switch for enhancing edges which may improve results at cost of speed
        /// </summary>
        [Category("Filtering")]
        [Description("Switch for enhancing edges which may improve results at cost of speed")]
        public bool EnableEdgeEnhancement
        {
            get
            {
                return enableEdgeEnhancement;
            }
            set
            {
                enableEdgeEnhancement = value;
                ClearPyramids();
            }
        }

        /// <summary>
        /// Strength of the smoothing (in pixels) when enhancing edges if enabled; this is actually the
        /// sigma in pixels of the Gaussian Derivative that is used to enhance the edges
        /// </summary>
        [Category("Filtering")]
        [Description("Strength of the smoothing (in pixels) when enhancing edges if enabled; this is actually the sigma in pixels of the Gaussian Derivative that is used to enhance the edges")]
        public double EdgeEnhancementSmoothingSigma
        {
            get
            {
                return edgeEnhancementSmoothingSigma;
            }
            set
            {
                edgeEnhancementSmoothingSigma = value;
                ClearPyramids();
            }
        }

        /// <summary>
        /// Scaling factor of consecutive levels of the pyramides;
        /// </summary>
        public int PyramidScaler
        {
            get
            {
                return pyramidScaler;
            }
            set
            {
                pyramidScaler = value;
                ClearPyramids();
            }
        }

        /// <summary>
        /// Maximum number of pyramid levels; if null, the number of levels is limited only by the minimum top level dimension
        /// </summary>
        public int? MaximumPyramidLevels
        {
            get
            {
                return maxPyramidLevels;
            }
            set
            {
                maxPyramidLevels = value;
                ClearPyramids();
            }
        }

        //! Minimal dimension of the topmost level; often value of 2 or 4 is sufficient
        public int PyramidTopLevelMinimumDimension
        {
            get
            {
                return pyramidTopLevelMinDimension;
            }
            set
            {
                pyramidTopLevelMinDimension = value;
                ClearPyramids();
            }
        }

        //! Search candidate match areas on top level; 
        /// <remarks>
        /// More candidates means less chance to miss the right shift, while increasing run times;
        /// Typically, these shift candidates are very small, hence this improves Pyramid algorithms
        /// since larger number of candidates are evaluated quickly
        /// </remarks>
        public int NumberOfCandidatesToEvaluate { get; set; }

        /// <summary>
        /// Sets the refinement range when moving from one level of the pyramids to the next level;
        /// the default value is one, meaning that the refinement search moves around a four pixel square
        /// centered around a shift candidate as determined by the level above.
        /// <remarks>Use higher values for added robustness when selecting low precision number of shift candidates in the NumberOfCandidatesToEvaluate parameter</remarks>
        /// </summary>
        public double RefineSearchToScalerRatio { get; set; }

        /// <summary>
        /// Selects the scoring method used to score the shift candidates.
        /// </summary>
        [Category("Behavior")]
        [Description("Switch that defines how score is calculated")]
        public ScoringMethod ScoringMethod
        {
            get { return SimpleSearcher.ScoringMethod; }
            set
            {
                SimpleSearcher.ScoringMethod = value;
                // Reapplies the blur defaults to whatever calculator the searcher holds after the
                // method change.
                InitScoring();
            }
        }

        /// <summary>
        /// Direct access to the underlying score calculator
        /// </summary>
        public ScoreCalculator ScoreCalculator
        {
            get
            {
                return SimpleSearcher.ScoreCalculator;
            }
            set
            {
                SimpleSearcher.ScoreCalculator = value;
            }
        }
        #endregion

        #region Construction
        /// <summary>
        /// Default constructor
        /// </summary>
        public PyramidShiftDetector()
        {
            SetDefaults();
            // Must come before InitScoring, which reaches ScoreCalculator through SimpleSearcher.
            InitSearcher();
            InitScoring();
        }

        void SetDefaults()
        {
            PyramidScaler = 2;    // halving the dimension
            RefineSearchToScalerRatio = 1;    // one half dimension
            NumberOfCandidatesToEvaluate = 3;    // three items which is the max candidates the default correlator can still do in a reasonable time
            MaximumPyramidLevels = null;    // for faster calculation use a smaller value
            PyramidTopLevelMinimumDimension = 16;    // for faster calculation use a smaller value
            SearchMode = SearchSpecifier.FractionOfImageSize;
            SearchRangeRatioX = 0.5;
            SearchRangeRatioY = 0.5;
            SearchRange = new Rectangle(-50, -50, 100, 100);
            EnableEdgeEnhancement = false;
            EnableNoiseSuppression = false;
        }

        void InitSearcher()
        {
            SimpleSearcher = new SimpleCorrelator();
            SimpleSearcher.ScoringMethod = Rendario.Stitching.Algorithms.ShiftDetection.ScoringMethod.QualityOfMatch;
        }

        void InitScoring()
        {
            ScoreCalculator.PreGaussianBlurEnabled = false;
            ScoreCalculator.PreGaussianBlurSigma = 0.5;
        }
        #endregion

        #region IShiftDetector

        public RawImage ReferenceImage
        {
            get
            {
                return referenceImage;
            }
            set
            {
                // Assigning the same instance keeps the cached reference pyramid, so it is built
                // once and reused for many shifted images.
                if (value == referenceImage) return;

                if (value != null)
                {
                    ShiftDetectorChecking.ThrowIfUnsupportedEncoding(value.Descriptor.Encoding);
                }
                referenceImage = value;
                ClearReferencePyramid();
            }
        }

        RawImage ShiftedImage
        {
            get
            {
                return shiftedImage;
            }
            set
            {
                // Same early return: repeated calls with the same shifted image reuse its pyramid.
                if (value == shiftedImage) return;

                if (value != null)
                {
                    ShiftDetectorChecking.ThrowIfUnsupportedEncoding(value.Descriptor.Encoding);
                }
                shiftedImage = value;
                ClearShiftedPyramid();
            }
        }

        /// <summary>
        /// Currently not used
        /// </summary>
        public bool EnableSubPixelAccuracy { get; set; }

        /// <summary>
        /// Coordinates relative to the shifted imge search space and correlation score at those coordinates
        /// </summary>
        public PointF GetImageShift(RawImage shiftedImage, out double confidenceScore)
        {
            // Validates before storing, so a rejected image never replaces the cached shifted
            // pyramid.
            CheckArguments(shiftedImage);
            ShiftedImage = shiftedImage;

            CreateImagePyramidsIfNeeded();

            return DoPyramidSearch(out confidenceScore);
        }

        void CheckArguments(RawImage shiftedImage)
        {
            ShiftDetectorChecking.ThrowIfNull(shiftedImage, "shiftedImage");
            ShiftDetectorChecking.ThrowIfNoReferenceImage(this);
            // Requires a reference image of the same size, since both pyramids and the entropy
            // pixel counts assume equal dimensions.
            ShiftDetectorChecking.ThrowIfNotSameSizeAsReferenceImage(this, shiftedImage);            
        }

        public void Reset()
        {
            // Pyramids are disposed first, then the image references are dropped.
            ClearPyramids();
            ClearImages();
        }
        #endregion

        #region Private

        public enum SearchSpecifier
        {
            //! Search the entire search space not only those that fall inside the relevant overlapping area of the images
            FullSearch,
            //! Specify the search region as a fraction of the size of the image as given by SearchSpecifierRatioX, SearchSpecifierRatioY
            FractionOfImageSize,
            //! Specify the search region explicitly
            SearchRange
        }

        class ShiftCandidate
        {
            public PointF Position { get; set; }
            public double Score { get; set; }

            public ShiftCandidate(PointF position, double score)
            {
                Position = position;
                Score = score;
            }
        }

        /// <summary>
        /// Specifies how the search region is determined
        /// </summary>
        public SearchSpecifier SearchMode { get; set; }
        /// <summary>
        /// Only read when SearchMode is SearchSpecifier.SearchRange.
        /// </summary>
        public Rectangle SearchRange { get; set; }

        public double SearchRangeRatioX { get
            {
                return searchRatioX;
            }
            set
            {
                ThrowIfRatioOutOfRange(value);
                searchRatioX = value;
            }
        }

        public double SearchRangeRatioY
        {
            get
            {
                return searchRatioY;
            }
            set
            {
                ThrowIfRatioOutOfRange(value);
                searchRatioY = value;
            }
        }
    

        #region Helpers
        ScaleSpace ReferencePyramid { get; set; }
        ScaleSpace ShiftedPyramid { get; set; }

        SimpleCorrelator SimpleSearcher { get; set; }

        void CreateImagePyramidsIfNeeded()
        {
            if (ReferencePyramid == null)
            {
                ReferencePyramid = CreatePyramid(ReferenceImage);
            }

            if (ShiftedPyramid == null)
            {
                ShiftedPyramid = CreatePyramid(ShiftedImage);
            }

            // Levels are indexed in parallel in both pyramids, so their counts must match. Both
            // are built with the same settings from same-sized images.
            if (ReferencePyramid.NumberOfLevels != ShiftedPyramid.NumberOfLevels)
            {
                throw new ApplicationException("Error in app logic; pyramids of shifted and reference image are not same size");
            }
        }

        ScaleSpace CreatePyramid(RawImage image)
        {
            RawImage processedImage = PreProcess(image);

            ScaleSpace result;
            if (MaximumPyramidLevels.HasValue)
            {
                result = new ScaleSpace(processedImage, PyramidScaler, PyramidTopLevelMinimumDimension, MaximumPyramidLevels.Value);
            }
            else
            {
                result = new ScaleSpace(processedImage, PyramidScaler, PyramidTopLevelMinimumDimension);
            }

            return result;
        }

        RawImage PreProcess(RawImage image)
        {
            RawImage working = image;
            Rendario.Imaging.RIPL ripl = new Rendario.Imaging.RIPL();

            if (EnableNoiseSuppression)
            {
                RawImage smoothed = ripl.Filters.Gauss(working, NoiseSuppresionSigma);
                // Only intermediates created here are disposed, never the caller's image. With
                // both filters off, the caller's image itself is returned and used for the
                // pyramid.
                if (working != image)
                {
                    working.Dispose();
                }
                working = smoothed;
            }
            if (EnableEdgeEnhancement)
            {
                RawImage edgeEnhanced = ripl.Filters.GaussDerivative(working, EdgeEnhancementSmoothingSigma);
                if (working != image)
                {
                    working.Dispose();
                }
                working = edgeEnhanced;
            }
            ripl.Dispose();

            return working;
        }

        /// <summary>
        /// PointF will be based on found shift coordinates.
        /// </summary>
        PointF DoPyramidSearch(out double confidenceScore)
        {
            ShiftCandidate[] topLevelCandidates = FindTopLevelCandidates();
            List<ShiftCandidate> finalCandidates = PyramidialRefine(topLevelCandidates);
            CalculateFinalScores(finalCandidates);
            ShiftCandidate best = SelectBestCandidate(finalCandidates);

            confidenceScore = best.Score;
            return best.Position;
        }

        void CalculateFinalScores(List<ShiftCandidate> finalCandidates)
        {
            if (EnableNoiseSuppression && !EnableEdgeEnhancement)
            {
                // Nothing to re-evaluate since the filtered image is available
                return;
            }

            // Pre processing changed the orginal images; since the final shift is still pixel based,
            // re-evaluate scores using the orginal image
            foreach (ShiftCandidate candidate in finalCandidates)
            {
                candidate.Score = CalculateScoreUsingOriginalImage(candidate.Position);
            }
        }

        ShiftCandidate SelectBestCandidate(List<ShiftCandidate> finalCandidates)
        {
            // The sentinel has score 0, so a candidate wins only with a strictly positive score.
            // If all scores are <= 0, (0,0) with score 0 is returned. On ties, the earlier
            // candidate is kept.
            ShiftCandidate best = new ShiftCandidate(PointF.Empty, 0);
            foreach (ShiftCandidate candidate in finalCandidates)
            {
                if (candidate.Score > best.Score)
                {
                    best = candidate;
                }
            }

            return best;
        }

        List<ShiftCandidate> PyramidialRefine(ShiftCandidate[] topLevelCandidates)
        {
            List<ShiftCandidate> result = new List<ShiftCandidate>();
            foreach (ShiftCandidate candidate in topLevelCandidates)
            {
                Rectangle searchArea =
                    GetSearchAreaForNextLevel(candidate.Position);

                ShiftCandidate bestCandidate = candidate;
                // Walks each candidate from the level below the top down to 0, keeping only the
                // single best match per level. When TopLevel is 0 the loop does not run and the
                // candidate is returned unrefined.
                for (int i = ReferencePyramid.TopLevel - 1; i >= 0; i--)
                {
                    bestCandidate =
                        FindImageShiftForLevel(i, searchArea, 1)[0];
                    searchArea =
                        GetSearchAreaForNextLevel(bestCandidate.Position);
                }
                result.Add(bestCandidate);
            }

            return result;
        }

        ShiftCandidate[] FindTopLevelCandidates()
        {
            Rectangle searchArea = GetSearchAreaForTopLevel();
            List<ShiftCandidate> result =
                FindImageShiftForLevel(ReferencePyramid.TopLevel, searchArea, NumberOfCandidatesToEvaluate);

            IncludeZeroShiftIfNeeded(result);

            return result.ToArray();
        }

        void IncludeZeroShiftIfNeeded(List<ShiftCandidate> candidates)
        {
            Point zeroShift = new Point(0, 0);
            // Candidates are compared after rounding, so a top-level shift of (0.4, -0.3) already
            // counts as the zero shift.
            if (candidates.Any(candidate => Point.Round(candidate.Position) == zeroShift))
            {
                // don't need to include
                return;
            }
            // Forces the zero shift to be refined even when the top level did not rank it. The
            // placeholder score of 0.1 is replaced during refinement only if the pyramid has more
            // than one level.
            candidates.Add(new ShiftCandidate(zeroShift, 0.1));
        }

        Rectangle GetSearchAreaForTopLevel()
        {
            Rectangle initialSearchArea = GetInitialSearchArea();
            return GetScaledSearchArea(ReferencePyramid.TopLevel, initialSearchArea);
        }

        Rectangle GetInitialSearchArea()
        {
            int width = ShiftedImage.Descriptor.Width;
            int height = ShiftedImage.Descriptor.Height;
            Rectangle result;
            switch (SearchMode)
            {
                case SearchSpecifier.SearchRange:
                    result = SearchRange;
                    break;
                case SearchSpecifier.FullSearch:
                    // The right and bottom edges of FromLTRB are exclusive, so +1 includes the
                    // shift of +width and +height.
                    result = Rectangle.FromLTRB(-width, -height, width + 1, height + 1);
                    break;
                case SearchSpecifier.FractionOfImageSize:
                    // Truncated half range. For example, width 200 with ratio 0.5 gives -100..100,
                    // a width of 201.
                    int halfWidthToSearch = (int)(width * SearchRangeRatioX);
                    int halfHeightToSearch = (int)(height * SearchRangeRatioY);
                    result = Rectangle.FromLTRB(-halfWidthToSearch, -halfHeightToSearch,
                        halfWidthToSearch + 1, halfHeightToSearch + 1);
                    break;
                default:
                    throw new NotSupportedException("Unknown SearchMode " + SearchMode);
            }

            return result;
        }

        Rectangle GetScaledSearchArea(int level, Rectangle searchArea)
        {
            if (level == 0)
            {
                return searchArea; 
            }

            // Scale is scaler^level. For example, 2^3 = 8 turns X -100 into -12 (integer division
            // truncates toward zero) and width 201 into 25.
            int scaleFactor = (int)Math.Pow(PyramidScaler, level);

            int xScaled = searchArea.X / scaleFactor;
            int yScaled = searchArea.Y / scaleFactor;

            // Clamped to at least 1, so a small range never scales to an empty search area.
            int widthScaled = Math.Max(searchArea.Width / scaleFactor, 1);
            int heightScaled = Math.Max(searchArea.Height / scaleFactor, 1);

            return new Rectangle(xScaled, yScaled, widthScaled, heightScaled);
        }

        Rectangle GetSearchAreaForNextLevel(PointF candidateCurrentlevel)
        {
            Point best = Point.Round(candidateCurrentlevel);

            // Builds a square around the candidate projected to the finer level. With defaults, r
            // = round(1*2) = 2. Candidate (3,-1) maps to (6,-2), giving X 4, Y -4, width and
            // height 4. Math.Round rounds halves to even, so ratio*scaler = 0.5 yields an empty
            // area.
            return new Rectangle(
                PyramidScaler * best.X - (int)Math.Round(RefineSearchToScalerRatio * PyramidScaler),
                PyramidScaler * best.Y - (int)Math.Round(RefineSearchToScalerRatio * PyramidScaler),
                2 * (int)Math.Round(RefineSearchToScalerRatio * PyramidScaler),
                2 * (int)Math.Round(RefineSearchToScalerRatio * PyramidScaler));
        }

        List<ShiftCandidate> FindImageShiftForLevel(int level, Rectangle levelSearchArea, int numberOfMatches)
        {
            RawImage referenceImage = ReferencePyramid.Pyramid[level];
            RawImage shiftedImage = ShiftedPyramid.Pyramid[level];

            SimpleSearcher.ReferenceImage = referenceImage;
            SimpleSearcher.SearchArea = levelSearchArea;
            double score;
            PointF shift = SimpleSearcher.GetImageShift(shiftedImage, out score);

            List<ShiftCandidate> result = new List<ShiftCandidate>();
            result.Add(new ShiftCandidate(shift, score));

            // The returned shift fills the first slot. Further entries come from TopN starting at
            // index 1, capped by both numberOfMatches and TopN.Count. The list therefore always
            // has at least one entry, which PyramidialRefine indexes with [0].
            for (int i = 1; i < Math.Min(numberOfMatches, SimpleSearcher.TopN.Count); i++)
            {
                result.Add(new ShiftCandidate(SimpleSearcher.TopN[i].Shift, SimpleSearcher.TopN[i].Value));
            }

            // Reset comes after TopN has been read, so the searcher starts clean at the next
            // level.
            SimpleSearcher.Reset();

            return result;
        }

        double CalculateScoreUsingOriginalImage(PointF shift)
        {
            bool originalBlurState = ScoreCalculator.PreGaussianBlurEnabled;
            // Blur is forced on only for this final scoring and the previous setting is restored
            // afterwards.
            ScoreCalculator.PreGaussianBlurEnabled = true;

            ScoreCalculator.ReferenceImage = ReferenceImage;
            ScoreCalculator.ShiftedImage = ShiftedImage;
            double score = ScoreCalculator.Calculate(shift);
            ScoreCalculator.PreGaussianBlurEnabled = originalBlurState;

            return score;
        }

        void ClearImages()
        {
            // Only drops the references; the images are not disposed here, unlike the pyramids.
            referenceImage = null;
            shiftedImage = null;
        }

        void ClearPyramids()
        {
            ClearReferencePyramid();
            ClearShiftedPyramid();
        }

        void ClearShiftedPyramid()
        {
            if (ShiftedPyramid != null)
            {
                ShiftedPyramid.Dispose();
            }
            ShiftedPyramid = null;
        }

        void ClearReferencePyramid()
        {
            if (ReferencePyramid != null)
            {
                ReferencePyramid.Dispose();
            }
            ReferencePyramid = null;
        }
        #endregion

        private static void ThrowIfRatioOutOfRange(double value)
        {
            // Range is (0,1]. A ratio of 1 with FractionOfImageSize searches every shift from
            // -width to width.
            if (!(value > 0 && value <= 1))
            {
                throw new ArgumentOutOfRangeException("Should be a value in the range (0,1]");
            }
        }

        #endregion

        #region IDisposable Members
        protected virtual void Dispose(bool disposing)
        {
            // Guards against a second Dispose disposing the pyramids again.
            if (!disposedValue)
            {
                if (disposing)
                {
                    ClearImages();
                    ClearPyramids();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region IDisposable Members

        bool disposedValue;

        #endregion
    }
}
