/*
 * Applies blending masks to images pixel by pixel. MaskBlend scales one image by a mask.
 * BlendImages mixes two images of the same type, using the mask as the weight of the first image
 * and its complement as the weight of the second. Both methods first check that all images share
 * one size and that the image and mask types are in the supported lists. They then dispatch on the
 * type pair to a per-pixel lambda run by MaskOperator, or, for float masks in MaskBlend, to a RIPL
 * multiply. Byte masks are read as 0 to 255 and float masks as 0 to 1.
 */
using System;
using Rendario.Imaging;

namespace Rendario.Stitching.Algorithms.Blending
{
    public class MaskBlender : IDisposable
    {
        /// <summary>
        /// Byte masks work with every image type listed here; Int16 masks are not accepted.
        /// </summary>
        public readonly MaskType[] SupportedImageTypes = new[] { MaskType.Byte, MaskType.Int16, MaskType.Float };
        public readonly MaskType[] SupportedMaskTypes = new[] { MaskType.Byte, MaskType.Float };

        private RIPL ripl;
        private RIPL Ripl
        {
            get
            {
                if (ripl == null)
                    ripl = new RIPL();
                return ripl;
            }
        }

        /// <summary>
        /// Each of the three image types has a byte-mask routine. Every float mask goes to
        /// MultiplyByRipl, which writes the product into image.
        /// </summary>
        public void MaskBlend(RawImage image, RawImage blendingMask)
        {
            ThrowIfNotSameSize(image, blendingMask);

            var imageType = image.FromRawImage();
            var maskType = blendingMask.FromRawImage();

            imageType.ThrowIfNot(SupportedImageTypes);
            maskType.ThrowIfNot(SupportedMaskTypes);


            switch(maskType)
            {
                case MaskType.Byte:
                    if (imageType == MaskType.Float)
                        MultiplyFloatByte(image, blendingMask);

                    if (imageType == MaskType.Byte)
                        MultiplyByteByte(image, blendingMask);

                    if (imageType == MaskType.Int16)
                        MultiplyInt16Byte(image, blendingMask);

                    break;
                case MaskType.Float:
                    MultiplyByRipl(image, blendingMask);
                    break;
                // Unreachable after the type checks above, which admit only byte and float masks.
                default:
                    throw new InvalidOperationException("this should never happen....");
            }
        }

        /// <summary>
        /// The mask weights sourceImage: a mask at full value keeps the source pixel, and zero
        /// takes the pixel from imageToBlendIntoSource. Both images must have the same type; the
        /// mask may be byte or float.
        /// </summary>
        public void BlendImages(RawImage sourceImage, RawImage imageToBlendIntoSource, RawImage blendingMaskForSource)
        {
            ThrowIfNotSameSize(sourceImage, imageToBlendIntoSource);
            ThrowIfNotSameSize(sourceImage, blendingMaskForSource);

            var imageType1 = sourceImage.FromRawImage();
            var imageType2 = imageToBlendIntoSource.FromRawImage();
            var maskType = blendingMaskForSource.FromRawImage();

            imageType1.ThrowIfNot(SupportedImageTypes);
            imageType2.ThrowIfNot(SupportedImageTypes);
            maskType.ThrowIfNot(SupportedMaskTypes);
            // Mixed image types are rejected here, so each case below only has to choose on the
            // mask type.
            imageType1.ThrowIfNot(imageType2);

            switch (imageType1)
            {
                case MaskType.Byte:
                    if (maskType == MaskType.Byte)
                        BlendInByteByteWithByteMask(sourceImage, imageToBlendIntoSource, blendingMaskForSource);

                    if (maskType == MaskType.Float)
                        BlendInByteByteWithFloatMask(sourceImage, imageToBlendIntoSource, blendingMaskForSource);
                    break;
                case MaskType.Int16:
                    if (maskType == MaskType.Byte)
                        BlendInInt16Int16WithByteMask(sourceImage, imageToBlendIntoSource, blendingMaskForSource);

                    if (maskType == MaskType.Float)
                        BlendInInt16Int16WithFloatMask(sourceImage, imageToBlendIntoSource, blendingMaskForSource);
                    break;
                case MaskType.Float:
                    if (maskType == MaskType.Byte)
                        BlendInFloatFloatWithByteMask(sourceImage, imageToBlendIntoSource, blendingMaskForSource);

                    if (maskType == MaskType.Float)
                        BlendInFloatFloatWithFloatMask(sourceImage, imageToBlendIntoSource, blendingMaskForSource);

                    break;
                default:
                    throw new InvalidOperationException("this should never happen....");
            }

        }

        /// <summary>
        /// Integer arithmetic truncates. Source 200, other 100, mask 51 gives (200*51 + 100*204) /
        /// 255 = 30600 / 255 = 120.
        /// </summary>
        private static void BlendInByteByteWithByteMask(RawImage image1, RawImage image2, RawImage mask)
        {
            MaskOperator.OnEachPixel<byte, byte, byte>(image1, image2, mask,
                (sourcePixel, pixelToBlendIn, maskValue) =>
                    (byte)((sourcePixel * maskValue + pixelToBlendIn * (byte.MaxValue - maskValue)) / byte.MaxValue));
        }

        /// <summary>
        /// Products are computed in int, and 65535 * 255 still fits, so nothing overflows before
        /// the division.
        /// </summary>
        private static void BlendInInt16Int16WithByteMask(RawImage image1, RawImage image2, RawImage mask)
        {
            MaskOperator.OnEachPixel<ushort, ushort, byte>(image1, image2, mask,
                (sourcePixel, pixelToBlendIn, maskValue) =>
                    (ushort)((sourcePixel * maskValue + pixelToBlendIn * (byte.MaxValue - maskValue)) / byte.MaxValue));
        }

        /// <summary>
        /// Mask m weights the source and 1 - m weights the other pixel. Source 200, other 100, m
        /// 0.25 gives 50 + 75 = 125, which the cast then truncates.
        /// </summary>
        private static void BlendInByteByteWithFloatMask(RawImage image1, RawImage image2, RawImage mask)
        {
            MaskOperator.OnEachPixel<byte, byte, float>(image1, image2, mask,
                (sourcePixel, pixelToBlendIn, maskValue) =>
                    (byte)(sourcePixel * maskValue + (1d - maskValue) * pixelToBlendIn));
        }

        private static void BlendInInt16Int16WithFloatMask(RawImage image1, RawImage image2, RawImage mask)
        {
            MaskOperator.OnEachPixel<ushort, ushort, float>(image1, image2, mask,
                (sourcePixel, pixelToBlendIn, maskValue) =>
                    (ushort)(sourcePixel * maskValue + (1d - maskValue) * pixelToBlendIn));
        }
        private static void BlendInFloatFloatWithFloatMask(RawImage image1, RawImage image2, RawImage mask)
        {
            MaskOperator.OnEachPixel<float, float, float>(image1, image2, mask,
                (sourcePixel, pixelToBlendIn, maskValue) =>
                    (float)(sourcePixel * maskValue + (1d - maskValue) * pixelToBlendIn));
        }

        /// <summary>
        /// The byte mask is scaled to 0..1 by dividing by 255.0, so the float pixels keep
        /// fractional results.
        /// </summary>
        private static void BlendInFloatFloatWithByteMask(RawImage image1, RawImage image2, RawImage mask)
        {
            MaskOperator.OnEachPixel<float, float, byte>(image1, image2, mask,
                (sourcePixel, pixelToBlendIn, maskValue) =>
                    (float)(sourcePixel * (maskValue / 255.0) + (255 - maskValue) / 255.0 * pixelToBlendIn));
        }



        /// <summary>
        /// Source and destination are the same image, so the product replaces its pixels.
        /// </summary>
        private void MultiplyByRipl(RawImage image, RawImage floatMask)
        {
            var destination = image;
            Ripl.Basic.Multiply(image, floatMask, destination);
        }

        private static void MultiplyInt16Byte(RawImage int16Image, RawImage byteMask)
        {
            MaskOperator.OnEachPixel<ushort, byte>(int16Image, byteMask,
                (imageValue, maskValue) => (ushort)(imageValue * maskValue / byte.MaxValue));
        }

        /// <summary>
        /// Mask 255 keeps the value and 0 clears it. A value of 200 with mask 128 gives 25600 / 255
        /// = 100 after truncation.
        /// </summary>
        private static void MultiplyByteByte(RawImage byteImage, RawImage byteMask)
        {
            MaskOperator.OnEachPixel<byte, byte>(byteImage, byteMask,
                (imageValue, maskValue) => (byte)(imageValue * maskValue / byte.MaxValue));
        }
        private static void MultiplyFloatByte(RawImage floatImage, RawImage byteMask)
        {
            MaskOperator.OnEachPixel<float, byte>(floatImage, byteMask,
                (imageValue, maskValue) => (float)(imageValue * (maskValue / 255.0)));
        }

        /// <summary>
        /// Compares width and height only; the callers check the pixel types.
        /// </summary>
        private static void ThrowIfNotSameSize(RawImage image1, RawImage image2)
        {
            if (image1.Descriptor.Width != image2.Descriptor.Width ||
                image1.Descriptor.Height != image2.Descriptor.Height)
            {
                throw new ArgumentException("Images should be the same size");
            }
        }

        #region IDisposable Support
        bool disposed = false;
        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Releases only the lazily created RIPL; the finalizer path releases nothing.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (ripl != null)
                {
                    ripl.Dispose();
                    ripl = null;
                }
            }
        }

        ~MaskBlender()
        {
            OnDispose(false);
        }
        #endregion
    }
}
