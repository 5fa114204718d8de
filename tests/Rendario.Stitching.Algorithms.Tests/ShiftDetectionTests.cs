/*
 * Tests for shift detection and match scoring. Reference and shifted images are cut from one
 * synthetic texture at known corners, and the expected shift is the reference's cut corner minus
 * the shifted one's. Each detector from the factory must find that shift within a pixel, and each
 * scoring method must rate the true offset above a wrong one. Further tests cover the FFT
 * detector's diagnostics and score-less mode, argument checks, mutual-information normalizations
 * and the scale-space pyramid.
 */
using System;
using System.Drawing;
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.ShiftDetection;
using Xunit;

namespace Rendario.Stitching.Algorithms.Tests
{
    public class ShiftDetectionTests
    {
        /// <summary>
        /// Every detector type runs the same case. The shifted cut's corner is (45, 53) against the
        /// reference's (50, 50), so the expected shift is (50 - 45, 50 - 53) = (5, -3).
        /// </summary>
        [Theory]
        [InlineData(SupportedShiftDetectors.EnhancedFftCrossCorrelation)]
        [InlineData(SupportedShiftDetectors.PyramidialSearch)]
        [InlineData(SupportedShiftDetectors.SimpleFftCrossCorrelator)]
        [InlineData(SupportedShiftDetectors.LinearSearch)]
        public void Detector_finds_the_offset_of_a_shifted_scene(SupportedShiftDetectors type)
        {
            using RawImage source = TestImages.Texture(160, 160);
            using RawImage reference = TestImages.Cut(source, 50, 50, 64, 48);
            using RawImage shifted = TestImages.Cut(source, 50 - 5, 50 + 3, 64, 48);
            var detector = ShiftDetectorFactory.Create(type);
            detector.ReferenceImage = reference;
            // The linear search only tries offsets inside its search area, and (-8, -8, 17, 17)
            // spans -8 to 8 on both axes, which contains (5, -3).
            if (detector is SimpleCorrelator linearSearch)
            {
                linearSearch.SearchArea = new Rectangle(-8, -8, 17, 17);
            }

            PointF shift = detector.GetImageShift(shifted, out double confidence);

            // Each axis is compared with a tolerance of one pixel.
            Assert.Equal(5, shift.X, 1.0);
            Assert.Equal(-3, shift.Y, 1.0);
            Assert.True(confidence > 0.5, $"confidence {confidence}");
        }

        [Fact]
        public void Fft_detector_keeps_the_peak_for_diagnostics()
        {
            using RawImage source = TestImages.Texture(160, 160);
            using RawImage reference = TestImages.Cut(source, 50, 50, 64, 48);
            using RawImage shifted = TestImages.Cut(source, 45, 53, 64, 48);
            // With diagnostics enabled, the detection must record a non-empty maximum peak.
            var detector = new FftShiftDetector(reference) { EnableDiagnostics = true };

            detector.GetImageShift(shifted, out _);

            Assert.NotEqual(PointF.Empty, detector.Diagnostics.MaxPeak);
        }

        [Fact]
        public void Fft_detector_without_score_calculation_returns_a_confidence_of_one()
        {
            using RawImage source = TestImages.Texture(160, 160);
            using RawImage reference = TestImages.Cut(source, 50, 50, 64, 48);
            using RawImage shifted = TestImages.Cut(source, 45, 53, 64, 48);
            // Scoring is off, a single candidate is evaluated and plain cross-correlation is used.
            // The shift must still be found, and the confidence must be reported as 1.
            var detector = new FftShiftDetector(reference)
            {
                EnableScoreCalculation = false,
                NumberOfCandidatesToEvaluate = 1,
                CorrelationMetrics = FftShiftDetector.CorrelationMetricsType.CrossCorrelation
            };

            PointF shift = detector.GetImageShift(shifted, out double confidence);

            // The shift is rounded before comparison, so only the nearest whole offset must match.
            Assert.Equal(new PointF(5, -3), Point.Round(shift));
            Assert.Equal(1, confidence);
        }

        [Theory]
        [InlineData(SupportedShiftDetectors.EnhancedFftCrossCorrelation)]
        [InlineData(SupportedShiftDetectors.PyramidialSearch)]
        [InlineData(SupportedShiftDetectors.SimpleFftCrossCorrelator)]
        [InlineData(SupportedShiftDetectors.LinearSearch)]
        public void Detector_refuses_an_image_of_another_size_and_a_missing_reference(SupportedShiftDetectors type)
        {
            using RawImage reference = TestImages.Texture(32, 32);
            using RawImage larger = TestImages.Texture(40, 32);
            var detector = ShiftDetectorFactory.Create(type);

            // Detecting before a reference is set is refused.
            Assert.Throws<InvalidOperationException>(() => detector.GetImageShift(reference, out _));
            detector.ReferenceImage = reference;
            // An image of another size than the reference is refused. The test skips this check
            // for the simple FFT correlator.
            if (type != SupportedShiftDetectors.SimpleFftCrossCorrelator)
            {
                Assert.Throws<ArgumentException>(() => detector.GetImageShift(larger, out _));
            }
        }

        /// <summary>
        /// The shifted cut's corner is (34, 28) against (30, 30), so (-4, 2) is the matching offset
        /// and (3, 3) a wrong one. Each method must score the first higher.
        /// </summary>
        [Theory]
        [InlineData(ScoringMethod.ImageDifference)]
        [InlineData(ScoringMethod.QualityOfMatch)]
        [InlineData(ScoringMethod.MutualInformation)]
        public void Scoring_rates_a_matching_overlap_above_a_mismatched_one(ScoringMethod method)
        {
            using RawImage source = TestImages.Texture(120, 120);
            using RawImage reference = TestImages.Cut(source, 30, 30, 48, 48);
            using RawImage shifted = TestImages.Cut(source, 34, 28, 48, 48);
            ScoreCalculator calculator = ScoreCalculatorFactory.Create(method);
            calculator.ReferenceImage = reference;
            calculator.ShiftedImage = shifted;

            double matching = calculator.Calculate(new PointF(-4, 2));
            double mismatched = calculator.Calculate(new PointF(3, 3));

            Assert.True(matching > mismatched, $"matching {matching}, mismatched {mismatched}");
        }

        [Fact]
        public void Mutual_information_of_identical_images_is_half_as_redundancy_and_one_as_symmetric_uncertainty()
        {
            using RawImage image = TestImages.Texture(48, 48);
            // An image compared with itself has a mutual information equal to its own entropy.
            var scoring = new MutualInformationScoring { ReferenceImage = image, ShiftedImage = image };

            double redundancy = scoring.Calculate(PointF.Empty);
            scoring.Normalization = MutualInformationScoring.NormalizationType.SymmerticUncertainty;

            // Redundancy, I / (H(A) + H(B)), is then one half, and symmetric uncertainty, 2I /
            // (H(A) + H(B)), is one. Both are compared to 6 decimals.
            Assert.Equal(0.5, redundancy, 6);
            Assert.Equal(1, scoring.Calculate(PointF.Empty), 6);
        }

        [Fact]
        public void ScaleSpace_halves_the_image_per_level_down_to_the_minimum_dimension()
        {
            using RawImage image = TestImages.Texture(100, 64);

            // The 100 by 64 image gives levels of 100x64, 50x32 and 25x16. A further halving would
            // give a height of 8, below the minimum of 10, so there are three levels.
            using var scaleSpace = new ScaleSpace(image, 2, 10);

            Assert.Equal(3, scaleSpace.NumberOfLevels);
            Assert.Equal(new Size(50, 32), scaleSpace.Pyramid[1].Descriptor.Size);
            Assert.Equal(new Size(25, 16), scaleSpace.Pyramid[2].Descriptor.Size);
            // A pixel of level 1 is compared with the mean of the 2 by 2 block of level 0 at its
            // place, within 0.6.
            double mean = (TestImages.Pixel(image, 0, 0) + TestImages.Pixel(image, 1, 0) + TestImages.Pixel(image, 0, 1) + TestImages.Pixel(image, 1, 1)) / 4.0;
            Assert.Equal(mean, TestImages.Pixel(scaleSpace.Pyramid[1], 0, 0), 0.6);
        }
    }
}
