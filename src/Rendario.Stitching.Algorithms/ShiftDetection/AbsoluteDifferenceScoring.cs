/*
 * Scores how closely two overlapping image parts match. Both parts are recoded to 32-bit floating
 * point and subtracted. The mean of the absolute difference is then mapped onto a score, and each
 * intermediate image is disposed once it is no longer needed.
 */
using System;
using Rendario.Imaging;


namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    public class AbsoluteDifferenceScoring : ScoreCalculator
    {
        protected override double CalculateScore(RawImage matchingPartReferenceImage, RawImage matchingPartShiftedImage)
        {
            RawImage referenceImage = Ripl.Conversions.Recode(matchingPartReferenceImage, 32, RawImage.Encoding.FLOATING);
            RawImage shiftedImage   = Ripl.Conversions.Recode(matchingPartShiftedImage,   32, RawImage.Encoding.FLOATING);
            RawImage difference     = Ripl.Basic.Subtract(referenceImage, shiftedImage);
            referenceImage.Dispose();
            shiftedImage.Dispose();

            RawImage absDifference  = Ripl.Basic.Abs(difference);
            difference.Dispose();
            double meanAbsDifference = Ripl.Statistics.Mean(absDifference);
            double maxValue = 1.0;
            double threshold;
            threshold = .5;
            // Identical parts give a mean of 0 and a score of 1. A mean of 0.1 gives 1 - 0.1/0.5 =
            // 0.8. Any mean of 0.5 or more is clamped to 0.
            double score = Math.Max(0, maxValue - (meanAbsDifference / threshold));

            absDifference.Dispose();
            return score;
        }
    }
}
