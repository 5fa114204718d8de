namespace Rendario.Stitching.Algorithms.Common
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;

    /// <summary>
    /// Calculates statistical values from given points.
    /// </summary>
    public class PointStatistics
    {
        // Fundamental values needed to calculate statistics.
        private double totalX;
        /// <summary>
        /// The running sums are doubles. Mean and sigma come from these sums, so they need no
        /// second pass over the points.
        /// </summary>
        private double totalY;
        private double sumSquaresX;
        private double sumSquaresY;
        /// <summary>
        /// The individual points are kept only because the median needs them sorted.
        /// </summary>
        private List<PointF> dataPoints = new List<PointF>();

        // State flags and cache.
        private bool needsRecalcMeanAndSigma;
        private bool needsRecalcMedian;
        private PointF mean;
        private PointF sigma;
        private PointF median;

        /// <summary>
        /// Constructor without data points.
        /// </summary>
        public PointStatistics()
        {
            this.Init();
        }

        /// <summary>
        /// Constructor that uses the given data points to calculate statistics with.
        /// </summary>
        /// <param name="dataPoints">The points.</param>
        public PointStatistics(IEnumerable<PointF> dataPoints)
        {
            this.Init();
            this.AddData(dataPoints);
        }

        /// <summary>
        /// Initializes the object to its default state.
        /// </summary>
        private void Init()
        {
            this.totalX = 0.0;
            this.totalY = 0.0;
            this.sumSquaresX = 0.0;
            this.sumSquaresY = 0.0;

            // Flags start set, so the first read of Mean, Sigma or Median computes its value. With
            // no points, that read throws InvalidOperationException.
            this.needsRecalcMeanAndSigma = true;
            this.needsRecalcMedian = true;

            this.mean = PointF.Empty;
            this.sigma = PointF.Empty;
            this.median = PointF.Empty;

            // Clear is used because Init also runs from Reset on a live instance. The field
            // initializer has already created the list before the constructors call Init.
            this.dataPoints.Clear();
        }

        /// <summary>
        /// Resets the statistics calculator and discards all data.
        /// </summary>
        public void Reset()
        {
            this.Init();
        }

        /// <summary>
        /// Adds the single specified data point to use for the statistic calculations.
        /// </summary>
        /// <param name="dataPoint">The point.</param>
        public void AddData(PointF dataPoint)
        {
            this.dataPoints.Add(dataPoint);

            this.totalX += dataPoint.X;
            this.totalY += dataPoint.Y;

            this.sumSquaresX += dataPoint.X * dataPoint.X;
            this.sumSquaresY += dataPoint.Y * dataPoint.Y;

            // Let the cache know new data is available.
            this.needsRecalcMeanAndSigma = true;
            // Any new point can change the mean, the sigma and the median, so both caches are
            // marked stale.
            this.needsRecalcMedian = true;
        }

        /// <summary>
        /// Adds the  specified data points to use for the statistic calculations.
        /// The points are enumerated with foreach and added to the set of data.
        /// </summary>
        /// <param name="dataPoints">The points.</param>
        /// <exception cref="ArgumentNullException">The enumerator or one of the parameters is null.</exception>
        public void AddData(params PointF[] dataPoints)
        {
            if (dataPoints == null)
            {
                throw new ArgumentNullException(nameof(dataPoints));
            }

            foreach (PointF dataPoint in dataPoints)
            {
                this.AddData(dataPoint);
            }
        }

        /// <summary>
        /// Adds the  specified data points to use for the statistic calculations.
        /// The points are enumerated with foreach and added to the set of data.
        /// </summary>
        /// <param name="dataPoints">The data points to add.</param>
        /// <exception cref="ArgumentNullException">The enumerator or one of the parameters is null.</exception>
        public void AddData(IEnumerable<PointF> dataPoints)
        {
            if (dataPoints == null)
            {
                throw new ArgumentNullException(nameof(dataPoints));
            }

            // The sequence is enumerated once. If enumeration throws part way, the points already
            // added stay in the totals.
            foreach (PointF dataPoint in dataPoints)
            {
                this.AddData(dataPoint);
            }
        }

        /// <summary>
        /// Gets the amount of points the statistics are based on.
        /// </summary>
        public int Count
        {
            get
            {
                return this.dataPoints.Count;
            }
        }

        /// <summary>
        /// Gets the sum of all points.
        /// </summary>
        public PointF Sum
        {
            get
            {
                // The double totals are narrowed to float here, so very large sums lose precision.
                return new PointF((float)this.totalX, (float)this.totalY);
            }
        }

        /// <summary>
        /// Gets the sum of squares of all points.
        /// </summary>
        public PointF SumOfSquares
        {
            get
            {
                return new PointF((float)this.sumSquaresX, (float)this.sumSquaresY);
            }
        }

        /// <summary>
        /// Gets the statistical mean of all points.
        /// </summary>
        public PointF Mean
        {
            get
            {
                // Is the cache still valid?
                if (this.needsRecalcMeanAndSigma)
                {
                    this.CalcMeanAndSigma();
                }

                return this.mean;
            }
        }

        /// <summary>
        /// Gets the statistical standard deviation of all points.
        /// </summary>
        public PointF Sigma
        {
            get
            {
                // Is the cache still valid?
                if (this.needsRecalcMeanAndSigma)
                {
                    this.CalcMeanAndSigma();
                }

                return this.sigma;
            }
        }

        /// <summary>
        /// Gets the statistical median of all points.
        /// </summary>
        public PointF Median
        {
            get
            {
                // Is the cache still valid?
                if (this.needsRecalcMedian)
                {
                    this.CalcMedian();
                }

                return this.median;
            }
        }

        /// <summary>
        /// Calculates the statistical mean and sigma of all points.
        /// </summary>
        private void CalcMeanAndSigma()
        {
            this.ThrowIfNoPoints();

            // Calculate the mean of all points.
            int numberOfPoints = this.dataPoints.Count;
            // Example: points (1,2) and (3,6) give totals (4,8), so the mean is (2,4).
            double meanX = this.totalX / numberOfPoints;
            double meanY = this.totalY / numberOfPoints;
            this.mean = new PointF((float)meanX, (float)meanY);

            // Calculate the sigma of all values
            double sigmaX = ((1.0 * this.sumSquaresX) / numberOfPoints) - (Math.Pow(meanX, 2.0));
            // Population variance as E[x²] − mean², dividing by n rather than n − 1. For (1,2) and
            // (3,6): X gives 10/2 − 4 = 1 and Y gives 40/2 − 16 = 4, so sigma is (1,2).
            double sigmaY = ((1.0 * this.sumSquaresY) / numberOfPoints) - (Math.Pow(meanY, 2.0));
            // Rounding in the subtraction can leave a tiny negative variance. Clamping to zero
            // keeps Math.Sqrt from returning NaN.
            this.sigma = new PointF((float)Math.Sqrt(Math.Max(sigmaX, 0.0)), (float)Math.Sqrt(Math.Max(sigmaY, 0.0)));
        }

        /// <summary>
        /// Throws an exception if no points were added to the statistics calculator.
        /// </summary>
        /// <exception cref="InvalidOperationException">No data points added.</exception>
        private void ThrowIfNoPoints()
        {
            if (this.dataPoints.Count == 0)
            {
                throw new InvalidOperationException("No statics can be calculated if the number of data points is zero.");
            }
        }

        /// <summary>
        /// Calculates the statistical median of all points added so far.
        /// </summary>
        private void CalcMedian()
        {
            this.ThrowIfNoPoints();

            // Split the data.
            List<float> xValuesList = new List<float>();
            List<float> yValuesList = new List<float>();
            foreach (PointF dataPoint in this.dataPoints)
            {
                xValuesList.Add(dataPoint.X);
                yValuesList.Add(dataPoint.Y);
            }

            // X and Y are sorted independently, so the median is per axis and need not be one of
            // the data points. For example, (0,5), (1,1) and (2,3) give (1,3).
            xValuesList.Sort();
            yValuesList.Sort();

            if (IsEven(xValuesList.Count))
            {
                // The array has an even number of values.
                this.median = GetMedianWithEvenNumberOfPoints(xValuesList, yValuesList);
            }
            else
            {
                this.median = GetMedianWithOddNumberOfPoints(xValuesList, yValuesList);
            }
        }

        /// <summary>
        /// Determines whether the specified number is even.
        /// </summary>
        /// <remarks>
        /// An even number is a number that can be divided by two without a remainer.
        /// <para>An odd number the opposite of an even number and cannot be divided by two without a remainder</para>
        /// </remarks>
        /// <param name="number">The number to check.</param>
        /// <returns>True if the number is even.</returns>
        private static bool IsEven(int number)
        {
            return number % 2 == 0;
        }

        /// <summary>
        /// Gets the median of all points (for the x and y axis), if the number of points is odd.
        /// </summary>
        /// <param name="xValuesSorted">The sorted x values.</param>
        /// <param name="yValuesSorted">The sorted y values.</param>
        /// <returns>The median point.</returns>
        private static PointF GetMedianWithOddNumberOfPoints(List<float> xValuesSorted, List<float> yValuesSorted)
        {
            // With odd numbers, middle index is the middle item in the data.
            int middleIndex = xValuesSorted.Count / 2;
            // Integer division picks the middle index. For example, 5 values give index 2.
            return new PointF(xValuesSorted[middleIndex], yValuesSorted[middleIndex]);
        }

        /// <summary>
        /// Gets the median of all points (for the X and Y axis), if the number of points is even.
        /// </summary>
        /// <param name="xValuesSorted">The sorted x values.</param>
        /// <param name="yValuesSorted">The sorted y values.</param>
        /// <returns>The median point.</returns>
        private static PointF GetMedianWithEvenNumberOfPoints(List<float> xValuesSorted, List<float> yValuesSorted)
        {
            int upperMiddleIndex;
            int lowerMiddleIndex;

            // For an even number of values we get the middle two indexes and average out their values together to arrive at the median.
            upperMiddleIndex = (xValuesSorted.Count / 2);
            // For example, Count 4 gives indexes 1 and 2. Sorted X values 1, 2, 4, 8 give an X
            // median of (2 + 4) / 2 = 3.
            lowerMiddleIndex = upperMiddleIndex - 1;
            return new PointF((xValuesSorted[lowerMiddleIndex] + xValuesSorted[upperMiddleIndex]) / 2, (yValuesSorted[lowerMiddleIndex] + yValuesSorted[upperMiddleIndex]) / 2);
        }
    }
}
