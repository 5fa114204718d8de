/*
 * Static guard helpers used by shift detectors to validate input before work starts. Null
 * arguments raise ArgumentNullException, a size mismatch raises ArgumentException, a missing
 * reference image raises InvalidOperationException, and an unsupported encoding raises
 * NotSupportedException.
 */
using Rendario.Imaging;
using Rendario.Stitching.Types;
using Rendario.Stitching.Utility;
using System;
using System.Text;

namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    /// <summary>
    /// Helper class
    /// </summary>
    internal static class ShiftDetectorChecking
    {
        /// <summary>
        /// Size equality is decided by ImageComparer.EqualSize against the detector's current
        /// reference image.
        /// </summary>
        public static void ThrowIfNotSameSizeAsReferenceImage(IImageShiftDetector shiftDetector, RawImage shiftedImage)
        {
            if (!Rendario.Stitching.Utility.ImageComparer.EqualSize(shiftDetector.ReferenceImage, shiftedImage))
            {
                throw new ArgumentException("Shifted image should be same size as reference image");
            }
        }

        public static void ThrowIfNull(object param, string paramName)
        {
            if (param == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }

        public static void ThrowIfNoReferenceImage(IImageShiftDetector shiftDetector)
        {
            if (shiftDetector.ReferenceImage == null)
            {
                throw new InvalidOperationException("No reference image has been set or is null.");
            }
        }

        public static void ThrowIfUnsupportedEncoding(RawImage.Encoding encoding)
        {
            // Only the UNSIGNED and FLOATING encodings pass; every other encoding throws.
            if ((encoding != RawImage.Encoding.UNSIGNED) &&
                (encoding != RawImage.Encoding.FLOATING))
            {
                throw new NotSupportedException(string.Format("The format {0} is not supported.", encoding));
            }
        }
    }
}
