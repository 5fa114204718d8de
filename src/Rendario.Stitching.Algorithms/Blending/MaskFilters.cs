using Rendario.Imaging;
using System;

namespace Rendario.Stitching.Algorithms.Blending;

/// <summary>
/// This class presents methods through which image mask filters can be performed.
/// </summary>
public partial class MaskFilters : IDisposable
{
    private RIPL? ripl;

    /// <summary>
    /// Created on first use, so an instance that never filters allocates no RIPL.
    /// </summary>
    private RIPL Ripl => ripl ??= new();

    /// <summary>
    /// Invert a mask.
    /// </summary>
    /// <param name="mask">Image representing the mask.</param>
    /// <returns>An mask image with the values inverted.</returns>
    /// <remarks>
    /// Inverted image format will be the same as the input type.
    /// </remarks>
    public RawImage InverseMask(RawImage mask)
    {
        // Each format is inverted against its own full-scale value. For example, byte 200 becomes
        // 255 - 200 = 55, Int16 1000 becomes 65535 - 1000 = 64535, and float 0.25 becomes 1.0 -
        // 0.25 = 0.75.
        return MaskTypeExtensions.FromRawImage(mask) switch
        {
            MaskType.Byte => Ripl.Basic.ReverseSubtract(mask, (byte)255),
            MaskType.Int16 => Ripl.Basic.ReverseSubtract(mask, UInt16.MaxValue),
            MaskType.Float => Ripl.Basic.ReverseSubtract(mask, 1.0f),
            MaskType.Binary => InverseBinaryMask(mask),
            _ => throw new NotSupportedException("Unsupported mask type")
        };

        // Binary masks are widened to bytes, inverted there, then narrowed back. Both intermediate
        // images are disposed when this returns, and only the converted result leaves.
        RawImage InverseBinaryMask(RawImage mask)
        {
            using var byteMask = MaskConversion.ToByteImage(mask);
            using var invertedMask = InverseMask(byteMask);
            return MaskConversion.ToBinaryImage(invertedMask);
        }
    }

    /// <summary>
    /// Invert a mask.
    /// </summary>
    /// <param name="mask">Image representing the mask.</param>
    /// <returns>The original image updated with the inverted values.</returns>
    /// <remarks>
    /// Not supported for binary masks, <see cref="InverseMask(RawImage)"/>.
    /// </remarks>
    public void InverseMaskInPlace(RawImage mask)
    {
        // Writes into the input image. The binary case throws because its inversion needs
        // intermediate images of another format.
        switch (MaskTypeExtensions.FromRawImage(mask))
        {
            case MaskType.Byte:
                Ripl.Basic.ReverseSubtract(mask, (byte)255, mask);
                break;
            case MaskType.Int16:
                Ripl.Basic.ReverseSubtract(mask, UInt16.MaxValue, mask);
                break;
            case MaskType.Float:
                Ripl.Basic.ReverseSubtract(mask, 1.0f, mask);
                break;
            case MaskType.Binary:
                throw new NotSupportedException("In-place operation on binary mask not supported");
            default:
                throw new NotSupportedException("Unsupported mask type");
        }
    }

    /// <summary>
    /// Apply a Gaussian blur to a mask.
    /// </summary>
    /// <param name="mask">Mask image</param>
    /// <param name="sigmaInPixels">Standard deviation in pixels</param>
    /// <returns>An image with the gaussian applied.</returns>
    public RawImage Gauss(RawImage mask, int sigmaInPixels)
    {
        // Sigma is a whole number of pixels. The blurred result is a new image owned by the
        // caller.
        return Ripl.Filters.Gauss(mask, sigmaInPixels);
    }

    /// <summary>
    /// Apply a Gaussian blur to a mask.
    /// </summary>
    /// <param name="mask">Mask image</param>
    /// <param name="sigmaInPixels">Standard deviation in pixels</param>
    /// <returns>The original image updated with the Gaussian blur applied.</returns>
    public void GaussInPlace(RawImage mask, int sigmaInPixels)
    {
        Ripl.Filters.Gauss(mask, sigmaInPixels, mask);
    }

    /// <summary>
    /// Flips a mask horizontally.
    /// </summary>
    /// <param name="mask">Image representing the mask.</param>
    /// <returns>Copy of <paramref name="mask"/> flipped horizontally.</returns>
    public RawImage FlipHorizontally(RawImage mask)
    {
        // The copy takes the source descriptor, so size and format match the input. It is opened
        // write-only because Recode only fills it.
        var flippedMask = new RawImage(mask.Descriptor, RawImage.Access.WRITEONLY);
        Ripl.Conversions.Recode(flippedMask, mask, RIPL.Reformat_Layout.MIRRORX);
        return flippedMask;
    }

    /// <summary>
    /// Flips a mask vertically.
    /// </summary>
    /// <param name="mask">Image representing the mask.</param>
    /// <returns>Copy of <paramref name="mask"/> flipped vertically.</returns>
    public RawImage FlipVertically(RawImage mask)
    {
        // Same as FlipHorizontally except for the mirror axis.
        var flippedMask = new RawImage(mask.Descriptor, RawImage.Access.WRITEONLY);
        Ripl.Conversions.Recode(flippedMask, mask, RIPL.Reformat_Layout.MIRRORY);
        return flippedMask;
    }
}
