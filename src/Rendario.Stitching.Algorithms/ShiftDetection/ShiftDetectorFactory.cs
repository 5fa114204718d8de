/*
 * Maps each supported detector kind to a newly constructed detector, so every call returns a
 * separate instance with its default settings; any other value throws.
 */
using Rendario.Stitching.Types;
using System;

namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    public static class ShiftDetectorFactory
    {
        public static IImageShiftDetector Create(SupportedShiftDetectors shiftDetectorType)
        {
            IImageShiftDetector detector = null;
            switch(shiftDetectorType)
            {
                case SupportedShiftDetectors.EnhancedFftCrossCorrelation:
                    detector = new FftShiftDetector();
                    break;
                
                case SupportedShiftDetectors.PyramidialSearch:
                    detector = new PyramidShiftDetector();
                    break;

                case SupportedShiftDetectors.SimpleFftCrossCorrelator:
                    detector = new RiaShiftDetector();
                    break;

                case SupportedShiftDetectors.LinearSearch:
                    detector = new SimpleCorrelator();
                    break;

                default:
                    // The enum's ToString puts the name in the message, or the number if the value
                    // is undefined.
                    throw new NotSupportedException("Unsupported shift detector " + shiftDetectorType.ToString());

            }

            return detector;
        }
    }
}
