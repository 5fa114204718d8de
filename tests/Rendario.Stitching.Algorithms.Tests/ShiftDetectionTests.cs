using System;
using System.Drawing;
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.ShiftDetection;
using Xunit;

namespace Rendario.Stitching.Algorithms.Tests
{
    public class ShiftDetectionTests
    {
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
            if (detector is SimpleCorrelator linearSearch)
            {
                linearSearch.SearchArea = new Rectangle(-8, -8, 17, 17);
            }

            PointF shift = detector.GetImageShift(shifted, out double confidence);

            Assert.Equal(5, shift.X, 1.0);
            Assert.Equal(-3, shift.Y, 1.0);
            Assert.True(confidence > 0.5, $"confidence {confidence}");
        }
    }
}
