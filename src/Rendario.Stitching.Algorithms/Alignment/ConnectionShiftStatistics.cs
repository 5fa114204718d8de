/*
 * ConnectionShiftStatistics computes per-axis statistics over the shifts of the collection's valid
 * connections only: mean, population standard deviation and median. It can also mark as invalid
 * any connection whose shift lies outside a square box around a given centre. Mean and median
 * throw if no valid connection remains.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Stitching.Algorithms.Alignment
{
	public class ConnectionShiftStatistics
	{
		public ConnectionCollection Connections { get; set; }

		public ConnectionShiftStatistics(ConnectionCollection connectionsToAnalyze)
		{
			Connections = connectionsToAnalyze;
		}

		public PointF Mean()
		{
			PointF sigma;
			return Mean(out sigma);
		}

		public PointF Mean(out PointF sigma)
		{
			// The guard is needed because CalcAverageShift divides by the valid count and would
			// otherwise yield NaN.
			ThrowIfNoPoints("Mean", Connections);

			return CalcAverageShift(Connections, out sigma);
		}

		public PointF Sigma()
		{
			PointF sigma;
			Mean(out sigma);

			return sigma;
		}

		public PointF Median()
		{
			ThrowIfNoPoints("Median", Connections);

			return CalcMedianShift(Connections);
		}

		/// <summary>
		/// Only connections that are still valid are tested, and none is ever revalidated. The same
		/// limit applies to both axes.
		/// </summary>
		public void InvalidateOutliers( PointF average, float maxDistanceBeforeOutlier )
		{
			PointF maxDistance = new PointF(maxDistanceBeforeOutlier, maxDistanceBeforeOutlier);

			foreach ( Connection registration in Connections.ValidConnections )
			{
				if ( IsOutlier(registration, average, maxDistance) )
				{
					registration.IsValid = false;
				}
			}
		}

		private static void ThrowIfNoPoints(string functionName, ConnectionCollection connections)
		{
			if (connections.CountValid == 0)
					throw new ArgumentException(string.Format("Cannot calculate {0} if there are no valid connections", functionName));
		}

		/// <summary>
		/// A single pass collects both the sum and the sum of squares, in float precision. For x
		/// shifts of 1 and 3, the sum is 4 and the sum of squares is 10, giving an average of 2.
		/// </summary>
		private static PointF CalcAverageShift(ConnectionCollection connections, out PointF sigma)
		{
			int n = connections.CountValid;
			PointF average =	new PointF(0, 0);
			PointF sumSquares = new PointF(0, 0);

			foreach (PointF shift in connections.ValidShifts)
			{
				average.X += shift.X;
				average.Y += shift.Y;

				sumSquares.X += Pow2(shift.X);
				sumSquares.Y += Pow2(shift.Y);
			}

			average.X /= n;
			average.Y /= n;

			sigma = CalcSigma(n, average, sumSquares);

			return average;
		}

		private static PointF CalcSigma( int n, PointF average, PointF sumSquares )
		{
			// The variance is computed as E[x²] minus the mean squared. Continuing the example,
			// 10/2 - 2² = 1, so sigma is 1. Float rounding can push the difference slightly below
			// zero, which is why the result is clamped at zero before the square root.
			double sigmaX = 1.0 * sumSquares.X / n - Pow2(average.X);
			double sigmaY = 1.0 * sumSquares.Y / n - Pow2(average.Y);

			return new PointF((float)Math.Sqrt(Math.Max(sigmaX, 0.0)), (float)Math.Sqrt(Math.Max(sigmaY, 0.0)));
		}

		/// <summary>
		/// X and Y are sorted independently, so the resulting point may not match the shift of any
		/// single connection.
		/// </summary>
		private static PointF CalcMedianShift(ConnectionCollection connections)
		{
			List <float> xValues = new List<float>();
			List <float> yValues = new List<float>();

			foreach ( PointF shift in connections.ValidShifts )
			{
				xValues.Add(shift.X);
				yValues.Add(shift.Y);
			}

			xValues.Sort();
			yValues.Sort();

			if (IsEven(xValues.Count))
			{
				return GetMedianWithEvenNumberOfPoints(xValues, yValues);
			}
			
			return GetMedianWithOddNumberOfPoints(xValues, yValues);
		}

		private static bool IsEven(int number)
		{
			return number % 2 == 0;
		}

		private static PointF GetMedianWithOddNumberOfPoints(List<float> xValuesSorted, List<float> yValuesSorted)
		{
			int index = xValuesSorted.Count/2;

			return new PointF(xValuesSorted[index], yValuesSorted[index]);
		}

		private static PointF GetMedianWithEvenNumberOfPoints(List<float> xValuesSorted, List<float> yValuesSorted)
		{
			int n = xValuesSorted.Count;
			// For the sorted values 1, 2, 4 and 7, n is 4, so the indices are 1 and 2 and the
			// median is (2+4)/2 = 3.
			int lowerIndex = n/2 - 1;
			int upperIndex = n/2;

			return new PointF((xValuesSorted[lowerIndex] + xValuesSorted[upperIndex])/2,
				(yValuesSorted[lowerIndex] + yValuesSorted[upperIndex])/2);
		}

		private static float Pow2(double x)
		{
			return (float) (x*x);
		}

		private static bool IsOutlier(Connection connection, PointF average, PointF maxDistance)
		{
			double xDistance = Math.Abs(connection.Shift.X - average.X);
			double yDistance = Math.Abs(connection.Shift.Y - average.Y);

			// A connection is an outlier if either axis exceeds the limit, and a distance exactly
			// equal to the limit is kept. With an average of (10, 0) and a limit of 2, a shift of
			// (13, 1) is invalidated because its X distance is 3.
			return xDistance > maxDistance.X || yDistance > maxDistance.Y;
		}
	}
}
