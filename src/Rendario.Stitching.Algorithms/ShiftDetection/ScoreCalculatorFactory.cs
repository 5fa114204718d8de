using System;

namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    /// <summary>
    /// Returns filled derivates of ScoreCalculator
    /// </summary>
    public static class ScoreCalculatorFactory
    {
        /// <summary>
        /// Create a instance of ScoreCalculator that matches the scoringMethod.
        /// </summary>
        /// <param name="scoringMethod">Defines which scoringCalculator to create</param>
        /// <returns>An instance of ScoreCalculator</returns>
        public static ScoreCalculator Create(ScoringMethod scoringMethod)
        {
            ScoreCalculator calculator = null;

            switch (scoringMethod)
            {
                case ScoringMethod.ImageDifference:
                    calculator = new AbsoluteDifferenceScoring();
                    break;

                case ScoringMethod.QualityOfMatch:
                    calculator = new QualityOfMatchScoring();
                    break;

                case ScoringMethod.MutualInformation:
                    calculator = new MutualInformationScoring();
                    break;

                // Any ScoringMethod value without a case here throws instead of returning null.
                default:
                    throw new NotSupportedException("Unknown scoring method");
            }

            return calculator;
        }
    }
}
