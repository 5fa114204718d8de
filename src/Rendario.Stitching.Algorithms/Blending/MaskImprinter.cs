using Rendario.Imaging;
using System;

namespace Rendario.Stitching.Algorithms.Blending;

/// <summary>
/// A static class for performing image based operations on masks. 
/// </summary>
/// <remarks>
/// This class improves upon the <see cref="MaskOperations"/>, <see cref="MaskConversion"/>, and <see cref="MaskOperator"/> classes
/// by allowing mask operations to be performed in place. In addition to this, operations are performed using pinned memory.
/// Most functions in this class expect masks in <see cref="MaskType.Byte"/> or <see cref="MaskType.Int16"/> format.
/// 
/// See <see cref="MaskType"/> and <see cref="MaskTypeExtensions"/> for details.
/// </remarks>
public class MaskImprinter : IDisposable
{
    private RIPL? ripl;

    /// <summary>
    /// Created on first use. Dispose releases it and clears the field.
    /// </summary>
    private RIPL Ripl => ripl ??= new();

    /// <summary>
    /// Checks to see if the given image data was written using imprinted masking.
    /// </summary>
    /// <param name="image">The given image data.</param>
    public static bool CanSupportImprintedMasking(RawImage image)
    {
        var maskType = MaskTypeExtensions.FromRawImage(image);
        // Only Byte and Int16 qualify, so Binary and Float images return false here.
        return maskType is MaskType.Byte or MaskType.Int16;
    }

    /// <summary>
    /// Makes all "used" pixels in the masked image equal to 1. 
    /// This overwrites the original image.
    /// </summary>
    /// <param name="imageData">Image data.</param>
    public void ImprintUsedPixels(RawImage imageData)
    {
        var maskType = MaskTypeExtensions.FromRawImage(imageData);
        // Binary and Float are rejected before the switch, so its default branch is reached only
        // if this check and the switch cases disagree.
        MaskTypeExtensions.ThrowIfNot(maskType, MaskType.Byte, MaskType.Int16);

        switch (maskType)
        {
            case MaskType.Byte:
                ReplaceValues<byte>(imageData, 0, 1);
                break;
            case MaskType.Int16:
                ReplaceValues<UInt16>(imageData, 0, 1);
                break;
            default:
                throw new InvalidOperationException("error in code");
        }
    }

    private static void ReplaceValues<T>(RawImage image, T searchValue, T replaceValue)
    where T : struct, IComparable<T>
    {
        // Only exact matches change. For example, pixels 0, 37, 255 become 1, 37, 255, so
        // afterwards no pixel holds 0.
        MaskOperator.OnEachPixel<T>(image, (pixelValue) => pixelValue.Equals(searchValue) ? replaceValue : pixelValue);
    }

    /// <summary>
    /// Extracts used pixel data in the form of a mask image.
    /// What this means is that any pixels that are "used" and have an "unknown" state will be set to a value of 1, or "known".
    /// </summary>
    /// <param name="imageData">The image data</param>
    /// <returns>A mask image containing only valid pixel data. </returns>
    public RawImage ExtractUsedPixelsMask(RawImage imageData)
    {
        // Restricted to Byte and Int16, the same formats CanSupportImprintedMasking accepts.
        MaskTypeExtensions.ThrowIfNot(imageData, MaskType.Byte, MaskType.Int16);

        var mask = Ripl.Basic.Threshold(imageData, 0.5, 0, 0.5, 255);

        return mask;
    }


    private bool disposed;

    /// <summary>
    /// Releases all resources used by this <see cref="MaskImprinter"/> object.
    /// </summary>
    public void Dispose()
    {
        // Cleanup runs once. Later calls return without touching the RIPL instance.
        if (!disposed)
        {
            OnDispose(true);
            disposed = true;
            GC.SuppressFinalize(this);
        }
    }

    protected virtual void OnDispose(bool disposing)
    {
        // Only the Dispose path releases the RIPL instance. The finalizer passes false, so it
        // releases nothing.
        if (disposing && ripl is not null)
        {
            ripl.Dispose();
            ripl = null;
        }
    }

    /// <summary>
    /// This method releases unmanaged resources and performs other cleanup operations
    /// before the <see cref="MaskImprinter"/> is reclaimed by garbage collection.
    /// </summary>
    ~MaskImprinter()
    {
        OnDispose(false);
    }
}
