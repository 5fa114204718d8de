using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using Rendario.Imaging;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    /// <summary>
    /// A simple implemenation of a direct linear limit search in each dimension
    /// in a cross correlation image for 2D shift them with a popular set of 
    /// scoring algorithms to determine optimal shift between two 2d images.
    /// <br>Despite it number of nested loops in C# - its fast enough when limiting the search space using</br>
    /// <br>SearchArea and ScoringCalculator PreFilter processing.</br>
    /// </summary>
    public class SimpleCorrelator : IImageShiftDetector
    {

        /// <summary>
        /// X and Y are indices into CorrelationImage. Shift is the actual displacement, filled in
        /// by GetTopN once the search-area origin is added.
        /// </summary>
        public class ShiftPeak
        {
            public int X { get; private set; }
            public int Y { get; private set; }
            public double Value { get; private set; }
            public Point Shift { get; set; }

            public ShiftPeak(int x, int y, double value)
            {
                this.X = x;
                this.Y = y;
                this.Value = value;
            }
        }

        /// <summary>
        /// Get access to the object that does the actual score calculation
        /// </summary>
        [Category("Behavior")]
        [Description("Get access to the object that does the actual score calculation")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public ScoreCalculator ScoreCalculator { get; set; }

        private Rendario.Imaging.RawImage referenceImage;
        /// <summary>
        /// Get and set the reference image to be compared with.
        /// </summary>
        public Rendario.Imaging.RawImage ReferenceImage
        {
            get
            {
                return this.referenceImage;
            }
            set
            {
                if (value != null)
                {
                    ShiftDetectorChecking.ThrowIfUnsupportedEncoding(value.Descriptor.Encoding);
                }
                this.referenceImage = value;
            }
        }

        private Rendario.Imaging.RawImage shiftedImage;
        /// <summary>
        /// Get and set the image (which should be shifted to match the reference image)
        /// </summary>
        private Rendario.Imaging.RawImage ShiftedImage
        {
            get
            {
                return this.shiftedImage;
            }
            set
            {
                if (value != null)
                {
                    ShiftDetectorChecking.ThrowIfUnsupportedEncoding(value.Descriptor.Encoding);
                }
                this.shiftedImage = value;
            }
        }

        /// <summary>
        /// If search area is set - then only those dimensions will be search, otherwise every
        /// shift combination will be checked.
        /// </summary>
        public System.Nullable<Rectangle> SearchArea { get; set; }

        [Category("Behavior")]
        [Description("Switch that defines how score is calculated")]
        public ScoringMethod ScoringMethod
        {
            get
            {
                return this.scoringMethod;
            }
            // Every assignment replaces ScoreCalculator with a new instance that has blurring
            // turned off. Tune ScoreCalculator after setting the method, not before.
            set
            {
                this.scoringMethod = value;

                this.ScoreCalculator = ScoreCalculatorFactory.Create(scoringMethod);
                this.ScoreCalculator.PreGaussianBlurEnabled = false;
            }
        }

        /// <summary>
        /// Get and set number to store top N amount of scores for
        /// </summary>
        public int NumberOfTopN { get; set; }

        /// <summary>
        /// Get list of top <see cref="ShiftPeak"/> (X, Y, Score)
        /// </summary>
        public List<ShiftPeak> TopN { get; private set; }                

        /// <summary>
        /// Get correlation image used for producing the shift (X, Y) and score.
        /// This can be handy for if you want to perform your own searching for
        /// peaks etc.
        /// </summary>
        public double[,] CorrelationImage
        {
            get
            {
                return this.correlationImage;
            }
        }

        private double[,] correlationImage;

        private ScoringMethod scoringMethod;

        /// <summary>
        /// Initializes a new instance of SimpleCorrelator, setting default values for properties
        /// and SearchArea being null.
        /// </summary>
        public SimpleCorrelator()
        {            
            SearchArea = null;
            ScoringMethod = ScoringMethod.QualityOfMatch;
            NumberOfTopN = 10;            
        }

        /// <summary>
        /// Initializes a new instance of SimpleCorrelator, setting default values for
        /// for all properties and SearchArea with the given parameters.
        /// </summary>
        /// <param name="searchStartX">Start coordinate in X</param>
        /// <param name="searchStartY">Start coordinate in Y</param>
        /// <param name="searchStopX">Stop coordinate in X</param>
        /// <param name="searchStopY">Stop coordinate in Y</param>
        public SimpleCorrelator(int searchStartX, int searchStartY, int searchStopX, int searchStopY)
            : this()
        {
            SetSearchArea(searchStartX, searchStartY, searchStopX, searchStopY);
        }

        /// <summary>
        /// The stop coordinates are inclusive, so a start of -5 and a stop of 5 give a width of 11.
        /// </summary>
        private void SetSearchArea(int searchStartX, int searchStartY, int searchStopX, int searchStopY)
        {
            SearchArea = new Rectangle(searchStartX, searchStartY, searchStopX - searchStartX + 1, searchStopY - searchStartY + 1);

        }

        public bool EnableSubPixelAccuracy
        {
            get
            {                
                return false;
            }
            set
            {                
            }
        }

        /// <summary>
        /// Reset the detector to an "empty" state (but keep parameters)
        /// </summary>
        public void Reset()
        {
            referenceImage    = null;
            shiftedImage      = null;
            correlationImage  = null;
        }
        
        /// <summary>
        /// shiftedImage must match the reference image in size and use a supported encoding.
        /// NumberOfTopN must be at least 1, because TopN[0] is read.
        /// </summary>
        public PointF GetImageShift(Imaging.RawImage shiftedImage, out double confidenceScore)
        {
            ShiftDetectorChecking.ThrowIfNull(shiftedImage, "shiftedImage");
            ShiftDetectorChecking.ThrowIfNoReferenceImage(this);
            ShiftDetectorChecking.ThrowIfNotSameSizeAsReferenceImage(this, shiftedImage);
            this.ShiftedImage = shiftedImage;

            var searchArea = Rectangle.Empty;

            if (this.SearchArea != null)
            {
                searchArea = this.SearchArea.Value;
            }
            else
            {
                // Default search area
                var searchWidth = shiftedImage.Descriptor.Width;
                var searchHeight = shiftedImage.Descriptor.Height;

                // Covers every shift from -width to +width inclusive. For a 100x80 image that is
                // 201x161 = 32361 score evaluations.
                searchArea = Rectangle.FromLTRB(-searchWidth, -searchHeight, searchWidth + 1, searchHeight + 1);
            }

            ScoreCalculator.ReferenceImage = ReferenceImage;
            ScoreCalculator.ShiftedImage = ShiftedImage;

            this.TopN = Search(this.NumberOfTopN, searchArea);
            // TopN is ordered by descending score, so index 0 holds the best shift and its score
            // becomes the confidence.
            var result = this.TopN[0].Shift;

            confidenceScore = this.TopN[0].Value;

            return result;
        }

        private List<ShiftPeak> Search(int topN, Rectangle searchArea)
        {
            ThrowIfZeroSizedSearchArea(searchArea);

            CreateCorrelationImage(searchArea);
            return GetTopN(topN, searchArea);
        }

        private void ThrowIfZeroSizedSearchArea(Rectangle searchArea)
        {
            if (searchArea.Width == 0 || searchArea.Height == 0)
            {
                throw new ArgumentException("The search area (or image size) may not have 0 dimension");
            }
        }

        /// <summary>
        /// Index [x, y] holds the score for shift (searchArea.X + x, searchArea.Y + y). Each cell
        /// copies, and may blur, the overlap regions, so cost grows with both the search area and
        /// the image size.
        /// </summary>
        private void CreateCorrelationImage(Rectangle searchArea)
        {
            this.correlationImage = new double[searchArea.Width, searchArea.Height];
            for (int offsetY = 0; offsetY < searchArea.Height; offsetY++)
            {
                for (int offsetX = 0; offsetX < searchArea.Width; offsetX++)
                {
                    this.correlationImage[offsetX, offsetY] = CalcMetricAt(searchArea.X + offsetX, searchArea.Y + offsetY);
                }
            }
        }

        private double CalcMetricAt(int x, int y)
        {
            return ScoreCalculator.Calculate(new PointF(x, y));
        }

        private List<ShiftPeak> GetTopN(int topN, Rectangle searchArea)
        {
            var topNRegistry = new List<ShiftPeak>();
            // Caps the number of peaks at the number of cells, so a request for 10 peaks on a 3x3
            // area returns 9.
            var searchSize = this.correlationImage.GetLength(0) * this.correlationImage.GetLength(1);
            var range = Math.Min(topN, searchSize);
            for (var i = 0; i < range; i++)
            {
                var nextMaxValueAndLocation = GetMaxValue();
                topNRegistry.Add(nextMaxValueAndLocation);

                // Each peak is set to 0 so the next scan finds the next-highest value. The loop
                // below restores the original values, leaving CorrelationImage unchanged for
                // callers.
                this.correlationImage[nextMaxValueAndLocation.X, nextMaxValueAndLocation.Y] = 0;
            }

            foreach (var value in topNRegistry)
            {
                this.correlationImage[value.X, value.Y] = value.Value;
            }

            foreach (var value in topNRegistry)
            {
                value.Shift = new Point(value.X + searchArea.X, value.Y + searchArea.Y);
            }

            return topNRegistry;
        }

        /// <summary>
        /// The scan is row by row with y in the outer loop, and the strict comparison keeps the
        /// first cell found on ties.
        /// </summary>
        private ShiftPeak GetMaxValue()
        {
            var result = new ShiftPeak(0, 0, this.correlationImage[0, 0]);

            var maxHeight = this.correlationImage.GetLength(1);
            var maxWidth = this.correlationImage.GetLength(0);

            for (int y = 0; y < maxHeight; y++)
            {
                for (int x = 0; x < maxWidth; x++)
                {
                    if (this.correlationImage[x, y] > result.Value)
                    {
                        result = new ShiftPeak(x, y, this.correlationImage[x, y]);
                    }
                }
            }

            return result;
        }
    }
}
