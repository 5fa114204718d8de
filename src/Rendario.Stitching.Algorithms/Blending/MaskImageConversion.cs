/*
 * Re-encodes mask images into a given descriptor, or into a fixed bit depth and encoding, through
 * RIPL.Conversions.Recode. Each method opens and disposes its own RIPL, so the calls share no
 * state.
 */
using Rendario.Imaging;

namespace Rendario.Stitching.Algorithms.Blending;

/// <summary>
/// ImageConversion functions on Masks rescale the image data
/// </summary>
public static class MaskImageConversion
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
        // One bit with unsigned encoding is the layout that MaskImageTypeExtensions classifies as
        // Binary.
        return ripl.Conversions.Recode(image, 1, RawImage.Encoding.UNSIGNED);
    }

    public static RawImage ToInt16Image(RawImage image)
    {
        using var ripl = new RIPL();
        return ripl.Conversions.Recode(image, 16, RawImage.Encoding.UNSIGNED);
    }
}
