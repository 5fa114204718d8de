/*
 * Combines two same-sized masks pixel by pixel. Or, Xor and And require both masks to be byte or
 * both to be Int16. They apply the bitwise operator to each pair of values through MaskOperator,
 * so on masks holding only zero and full values they act as the logical operations. BooleanAdd
 * skips the type check and sums the masks through RIPL, writing into image1.
 */
using System;
using Rendario.Imaging;

namespace Rendario.Stitching.Algorithms.Blending
{
    public static class MaskBooleanOperations
    {
        public static void Or(RawImage image1, RawImage image2)
        {
            var maskType = CheckArgumentsAndGetImageType(image1, image2);

            switch (maskType)
            {
                case MaskType.Byte:
                    // The operation is bitwise, so values other than zero and full mix bit by bit:
                    // 0x0F | 0xF0 gives 0xFF.
                    MaskOperator.OnEachPixel<byte, byte>(image1, image2, (value1, value2) => (byte)(value1 | value2));
                    break;

                case MaskType.Int16:
                    MaskOperator.OnEachPixel<ushort, ushort>(image1, image2, (value1, value2) => (ushort)(value1 | value2));
                    break;
                default:
                    throw new InvalidOperationException("this should never happen....");
            }
        }
        public static void Xor(RawImage image1, RawImage image2)
        {
            var maskType = CheckArgumentsAndGetImageType(image1, image2);

            switch (maskType)
            {
                case MaskType.Byte:
                    // Pixels set in both masks are cleared: 255 ^ 255 gives 0, and 255 ^ 0 gives
                    // 255.
                    MaskOperator.OnEachPixel<byte, byte>(image1, image2, (value1, value2) => (byte)(value1 ^ value2));
                    break;

                case MaskType.Int16:
                    MaskOperator.OnEachPixel<ushort, ushort>(image1, image2, (value1, value2) => (ushort)(value1 ^ value2));
                    break;
                default:
                    throw new InvalidOperationException("this should never happen....");
            }
        }
        public static void And(RawImage image1, RawImage image2)
        {
            var maskType = CheckArgumentsAndGetImageType(image1, image2);

            switch (maskType)
            {
                case MaskType.Byte:
                    // 255 & 128 gives 128, so partial values pass through wherever the other mask
                    // is full.
                    MaskOperator.OnEachPixel<byte, byte>(image1, image2, (value1, value2) => (byte)(value1 & value2));
                    break;

                case MaskType.Int16:
                    MaskOperator.OnEachPixel<ushort, ushort>(image1, image2, (value1, value2) => (ushort)(value1 & value2));
                    break;

                // Unreachable, because CheckArgumentsAndGetImageType admits only Byte and Int16.
                default:
                    throw new InvalidOperationException("this should never happen....");
            }
        }

        /// <summary>
        /// Only sizes are checked here, so any pixel type RIPL accepts reaches the addition. The
        /// sum overwrites image1, and the RIPL instance is disposed right after.
        /// </summary>
        public static void BooleanAdd(RawImage image1, RawImage image2)
        {
            ThrowIfNotSameSize(image1, image2);
            using (RIPL ripl = new RIPL() { Rounding = RIPL.RoundingMode.AUTO })
            {
                ripl.Basic.Add(image1, image2, image1);
            }
        }

        /// <summary>
        /// Checks in order: same size, then same type, then Byte or Int16. The returned type drives
        /// the switch in each caller.
        /// </summary>
        private static MaskType CheckArgumentsAndGetImageType(RawImage image1, RawImage image2)
        {
            ThrowIfNotSameSize(image1, image2);
            var imageType1 = image1.FromRawImage();
            var imageType2 = image2.FromRawImage();

            imageType1.ThrowIfNot(imageType2);
            imageType1.ThrowIfNot(MaskType.Byte, MaskType.Int16);

            return imageType1;
        }

        /// <summary>
        /// Throws ArgumentException when the width or the height differs.
        /// </summary>
        private static void ThrowIfNotSameSize(RawImage image1, RawImage image2)
        {
            if (image1.Descriptor.Width != image2.Descriptor.Width ||
                image1.Descriptor.Height != image2.Descriptor.Height)
            {
                throw new ArgumentException("Images should be the same size");
            }
        }
    }
}
