/*
 * Scores a candidate overlap with Ripl's quality-of-match statistic and clamps negative results to
 * zero, so scores never fall below zero.
 */
using Rendario.Imaging;

namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    public class QualityOfMatchScoring : ScoreCalculator
    {
        protected override double CalculateScore(RawImage matchingPartReferenceImage, RawImage matchingPartShiftedImage)
        {
            double score = Ripl.Statistics.QualityOfMatch(matchingPartReferenceImage, matchingPartShiftedImage);
            if (score < 0)
            {
                score = 0;
                // clamp
            }

            return (double)score;
        }
    }
}
