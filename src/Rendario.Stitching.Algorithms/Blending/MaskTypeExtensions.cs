using Rendario.Imaging;
using System;
using System.Linq;

namespace Rendario.Stitching.Algorithms.Blending;

/// <summary>
/// Extension methods for enum <see cref="MaskType"/>.
/// </summary>
public static class MaskTypeExtensions
{
    /// <summary>
    /// Gets <see cref="MaskType"/> from an image.
    /// </summary>
    /// <param name="image">Target image.</param>
    /// <returns>Returns the <see cref="MaskType"/> type of the <paramref name="image"/>.</returns>
    /// <exception cref="NotSupportedException">Thrown if <paramref name="image"/> is not a supported mask format.</exception>
    public static MaskType FromRawImage(this RawImage image)
    {
        // Binary is tested first. Any FLOATING image maps to Float whatever its bit depth.
        // UNSIGNED images need exactly 1, 8 or 16 bits, and every other encoding or depth throws.
        if (IsBinaryType(image))
        {
            return MaskType.Binary;
        }
        else if (IsByteType(image))
        {
            return MaskType.Byte;
        }
        else if (IsInt16Type(image))
        {
            return MaskType.Int16;
        }
        else if (IsFloatType(image))
        {
            return MaskType.Float;
        }
        else 
        {
            throw new NotSupportedException("Unknown image format for mask operations");
        }
    }

    /// <summary>
    /// Gets the color <see cref="RawImage.Encoding"/> of <paramref name="maskType"/>.
    /// </summary>
    /// <param name="maskType">Target mask type.</param>
    /// <returns>Associated <see cref="RawImage.Encoding"/> type.</returns>
    /// <exception cref="NotSupportedException">Thrown if <paramref name="maskType"/> is not supported.</exception>
    public static RawImage.Encoding GetEncoding(this MaskType maskType)
    {
        // Binary, Byte and Int16 share the UNSIGNED encoding, so only GetBitDepth tells them
        // apart. Use the two together to describe an image.
        return maskType switch
        {
            MaskType.Binary or MaskType.Byte or MaskType.Int16 => RawImage.Encoding.UNSIGNED,
            MaskType.Float => RawImage.Encoding.FLOATING,
            _ => throw new NotSupportedException("Unknown mask type: " + maskType.ToString()),
        };
    }

    /// <summary>
    /// Gets the color bit depth of <paramref name="maskType"/>.
    /// </summary>
    /// <param name="maskType">Target mask type.</param>
    /// <returns>Associated bit depth.</returns>
    /// <exception cref="NotSupportedException">Thrown if <paramref name="maskType"/> is not supported.</exception>
    public static int GetBitDepth(this MaskType maskType)
    {
        // These depths match the ones FromRawImage checks. Float reports 32 here, although
        // FromRawImage accepts a floating image of any depth.
        return maskType switch
        {
            MaskType.Binary => 1,
            MaskType.Byte => 8,
            MaskType.Int16 => 16,
            MaskType.Float => 32,
            _ => throw new NotSupportedException("Unknown mask type: " + maskType.ToString()),
        };
    }

    /// <summary>
    /// Throws <see cref="NotSupportedException"/> if <paramref name="thisType"/> is not contained in <paramref name="supportedTypes"/>.
    /// </summary>
    /// <param name="thisType">Target type.</param>
    /// <param name="supportedTypes">Supported mask formats.</param>
    /// <exception cref="NotSupportedException">Thrown if <paramref name="thisType"/> is not found inside <paramref name="supportedTypes"/>.</exception>
    public static void ThrowIfNot(this MaskType thisType, params MaskType[] supportedTypes)
    {
        // Calling with no arguments passes an empty array, which rejects every type.
        if (!supportedTypes.Contains(thisType))
        {
            throw new NotSupportedException($"The mask type {thisType} is not supported.");
        }
    }

    /// <summary>
    /// Throws <see cref="NotSupportedException"/> if <paramref name="image"/> is not a format contained in <paramref name="supportedTypes"/>.
    /// </summary>
    /// <param name="image">Target image.</param>
    /// <param name="supportedTypes">Supported mask formats.</param>
    /// <exception cref="NotSupportedException">Thrown if mask type of <paramref name="image"/> is not found inside <paramref name="supportedTypes"/>.</exception>
    public static void ThrowIfNot(this RawImage image, params MaskType[] supportedTypes)
    {
        // An image of unrecognised format throws from FromRawImage with its own message before the
        // list is checked.
        var type = FromRawImage(image);

        if (!supportedTypes.Contains(type))
        {
            throw new NotSupportedException($"The mask type {type} is not supported.");
        }
    }

    public static bool IsFloatType(this RawImage image)
    {
        return image.Descriptor.Encoding == RawImage.Encoding.FLOATING;
    }

    public static bool IsByteType(this RawImage image)
    {
        return image.Descriptor.Encoding == RawImage.Encoding.UNSIGNED && image.Descriptor.Bits == 8;
    }

    public static bool IsInt16Type(this RawImage image)
    {
        return image.Descriptor.Encoding == RawImage.Encoding.UNSIGNED && image.Descriptor.Bits == 16;
    }

    /// <summary>
    /// Unlike its siblings this takes the image as a plain argument, so it is called as
    /// MaskTypeExtensions.IsBinaryType(image).
    /// </summary>
    public static bool IsBinaryType(RawImage image)
    {
        return image.Descriptor.Encoding == RawImage.Encoding.UNSIGNED && image.Descriptor.Bits == 1;
    }
}
