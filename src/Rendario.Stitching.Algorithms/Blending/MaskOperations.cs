using Rendario.Imaging;
using System;

namespace Rendario.Stitching.Algorithms.Blending;

/// <summary>
/// A class for performing operations on mask data.
/// </summary>
/// <remarks>
/// This class provides historical implementations of mask data operations and is marked for deprecation. 
/// Please consider using the <see cref="MaskImprinter"/> class as it performs operations
/// in a faster manner through the use of byte arrays.
/// </remarks>
public class MaskOperations
{
    private RIPL? _ripl;

    /// <summary>
    /// Created on first use.
    /// </summary>
    private RIPL Ripl => _ripl ??= new();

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
        // Same full-scale inversion as in MaskFilters: byte 0 becomes 255, Int16 65535 becomes 0,
        // and float 1.0 becomes 0.0. The output keeps the input format.
        return MaskImageTypeExtensions.FromRawImage(mask) switch
        {
            MaskImageType.Byte => Ripl.Basic.ReverseSubtract(mask, (byte)255),
            MaskImageType.Int16 => Ripl.Basic.ReverseSubtract(mask, UInt16.MaxValue),
            MaskImageType.Float => Ripl.Basic.ReverseSubtract(mask, 1.0f),
            MaskImageType.Binary => InverseBinaryMask(mask),
            _ => throw new NotSupportedException("Unsupported mask type")
        };

        // Binary inversion goes through a byte image and back. The two intermediates are disposed
        // on return, and only the narrowed result is handed out.
        RawImage InverseBinaryMask(RawImage mask)
        {
            using var byteMask = MaskImageConversion.ToByteImage(mask);
            using var invertedMask = InverseMask(byteMask);
            return MaskImageConversion.ToBinaryImage(invertedMask);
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
        // Writes into mask. Binary is refused because its inversion has to pass through images of
        // a different format.
        switch (MaskImageTypeExtensions.FromRawImage(mask))
        {
            case MaskImageType.Byte:
                Ripl.Basic.ReverseSubtract(mask, (byte)255, mask);
                break;
            case MaskImageType.Int16:
                Ripl.Basic.ReverseSubtract(mask, UInt16.MaxValue, mask);
                break;
            case MaskImageType.Float:
                Ripl.Basic.ReverseSubtract(mask, 1.0f, mask);
                break;
            case MaskImageType.Binary:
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
        // Sigma is a whole number of pixels. The result is a new image owned by the caller.
        return Ripl.Filters.Gauss(mask, sigmaInPixels);
    }

    /// <summary>
    /// Convert a MaskType.Byte mask image to a mask image with values of 0 or 1.
    /// </summary>
    /// <param name="mask">Image representing the mask.</param>
    /// <returns>A new image containing the values in <paramref name="mask"/> divided by 255</returns>
    public RawImage ByteMaskToBinary(RawImage mask)
    {
        // Full-scale 255 maps to 1 and 0 maps to 0. No byte exceeds 255, so results stay within
        // 0..1. How in-between values round is left to Divide.
        return Ripl.Basic.Divide(mask, 255);
    }

    /// <summary>
    /// Convert a MaskType.Byte mask image to a mask image with values of 0 or 1.
    /// </summary>
    /// <param name="mask">Image representing the mask.</param>
    /// <returns>The original image updated with the values in <paramref name="mask"/> divided by 255.</returns>
    public void ByteMaskToBinaryInPlace(RawImage mask)
    {
        // The quotient is written back into mask, so the image keeps its byte format but loses the
        // 0..255 scale.
        Ripl.Basic.Divide(mask, 255, mask);
    }

    /// <summary>
    /// Convert a MaskType.Int16 mask image to a mask image with values of 0 or 1.
    /// </summary>
    /// <param name="mask">Image representing the mask.</param>
    /// <returns>A new image containing the values in <paramref name="mask"/> divided by <see cref="UInt16.MaxValue"/>.</returns>
    public RawImage Int16MaskToBinary(RawImage mask)
    {
        // Full-scale 65535 maps to 1 and 0 maps to 0. No unsigned 16-bit value divides to more
        // than 1.
        return Ripl.Basic.Divide(mask, UInt16.MaxValue);
    }

    /// <summary>
    /// Convert a MaskType.Int16 mask image to a mask image with values of 0 or 1.
    /// </summary>
    /// <param name="mask">Image representing the mask.</param>
    /// <returns>The original image updated with the values in <paramref name="mask"/> divided by <see cref="UInt16.MaxValue"/>.</returns>
    public void Int16MaskToBinaryInPlace(RawImage mask)
    {
        // After this call the mask no longer uses the 0..65535 scale. Inverting against 65535 then
        // turns 1 into 65534 instead of 0.
        Ripl.Basic.Divide(mask, UInt16.MaxValue, mask);
    }
}
