/*
 * Wraps RIPL format conversions and divisions for mask images. Every method creates its own RIPL,
 * makes one call and disposes the RIPL through using when it returns, so the methods share no
 * state and can be called in any order. The To*Image methods re-encode to a fixed bit depth and
 * encoding, and the mask-to-binary methods divide by the full-scale value of the input type.
 */
using Rendario.Imaging;
using System;

namespace Rendario.Stitching.Algorithms.Blending;

/// <summary>
/// ImageConversion functions on Masks rescale the image data
/// </summary>
internal static class MaskConversion
{
    public static RawImage ToFormat(RawImage image, RawImage.DescriptorData format)
    {
        using var ripl = new RIPL();
        return ripl.Conversions.Recode(image, format);
    }

    public static RawImage ToByteImage(RawImage image)
    {
        using var ripl = new RIPL();
        return ripl.Conversions.Recode(image, 8, RawImage.Encoding.UNSIGNED);
    }

    public static RawImage ToFloatImage(RawImage image)
    {
        using var ripl = new RIPL();
        return ripl.Conversions.Recode(image, 32, RawImage.Encoding.FLOATING);
    }

    public static RawImage ToBinaryImage(RawImage image)
    {
        using var ripl = new RIPL();
        return ripl.Conversions.Recode(image, 1, RawImage.Encoding.UNSIGNED);
    }

    public static RawImage ToInt16Image(RawImage image)
    {
        using var ripl = new RIPL();
        return ripl.Conversions.Recode(image, 16, RawImage.Encoding.UNSIGNED);
    }

    public static RawImage ByteMaskToBinary(RawImage mask)
    {
        using var ripl = new RIPL();
        // Dividing by 255 maps a byte mask's full-on value to 1 and leaves 0 at 0; for example,
        // 255 / 255 = 1.
        return ripl.Basic.Divide(mask, 255);
    }

    public static void ByteMaskToBinaryInPlace(RawImage mask)
    {
        using var ripl = new RIPL();
        ripl.Basic.Divide(mask, 255, mask);
    }

    public static RawImage Int16MaskToBinary(RawImage mask)
    {
        using var ripl = new RIPL();
        // UInt16.MaxValue is 65535, so a fully set 16-bit pixel becomes 1.
        return ripl.Basic.Divide(mask, UInt16.MaxValue);
    }

    public static void Int16MaskToBinaryInPlace(RawImage mask)
    {
        using var ripl = new RIPL();
        ripl.Basic.Divide(mask, UInt16.MaxValue, mask);
    }
}
