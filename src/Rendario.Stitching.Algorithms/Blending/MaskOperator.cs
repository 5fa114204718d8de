using Rendario.Imaging;
using System;

namespace Rendario.Stitching.Algorithms.Blending;

/// <summary>
/// The MaskOperator enables access to two images each of a different type. This is useful 
/// for mask comparisons. 
/// </summary>
public static class MaskOperator
{
    /// <summary>
    /// A ternary lambda expression to be performed on all images. 
    /// </summary>
    /// <typeparam name="T">First data type</typeparam>
    /// <typeparam name="U">Second data type</typeparam>
    /// <typeparam name="V">Third data type</typeparam>
    /// <param name="pixelValueImage1">Image pixels</param>
    /// <param name="pixelValueImage2">Image pixels</param>
    /// <param name="pixelValueImage3">Image pixels</param>
    public delegate T TernaryPixelOperation<T, U, V>(T pixelValueImage1, U pixelValueImage2, V pixelValueImage3);

    /// <summary>
    /// A unary lambda expression to be performed on all pixels of an image. 
    /// </summary>
    /// <typeparam name="T">First data type</typeparam>
    public delegate T UnaryPixelOperation<T>(T pixelValue);

    /// <summary>
    /// A binary lambda expression to be performed on all images of different types. 
    /// </summary>
    /// <typeparam name="T">First data type</typeparam>
    /// <typeparam name="U">Second data type</typeparam>
    /// <param name="pixelValueImage1">Image pixels</param>
    /// <param name="pixelValueImage2">Image pixels</param>
    public delegate T BinaryPixelOperation<T, U>(T pixelValueImage1, U pixelValueImage2);

    /// <summary>
    /// Perform image operation on every pixel using pinned memory.
    /// </summary>
    /// <typeparam name="T">Image pixel type</typeparam>
    /// <param name="image1Accessor">target image</param>
    /// <param name="unaryPixelOperation">Lambda expression for image operation</param>
    public static void OnEachPixel<T>(IMaskImageLineAccess<T> image1Accessor,
        UnaryPixelOperation<T> unaryPixelOperation) where T : struct
    {
        // Works row by row. Changes reach the image only when the modified row is written back
        // with SetHorizontalLine.
        for (int j = 0; j < image1Accessor.Height; j++)
        {
            var image1Row = image1Accessor.GetHorizontalLine(j);
            
            for (int i = 0; i < image1Accessor.Width; i++)
            {
                image1Row[i] = unaryPixelOperation(image1Row[i]);
            }
            
            image1Accessor.SetHorizontalLine(image1Row, j);
        }
    }

    /// <summary>
    /// Performs a unary pixel operation on an image using pinned memory.
    /// </summary>
    /// <typeparam name="T">Type of pixel data.</typeparam>
    /// <param name="image1">Input image to perform an operation on.</param>
    /// <param name="unaryPixelOperation">Unary pixel based operation to be performed on the input image.</param>
    public static void OnEachPixel<T>(RawImage image1,
        UnaryPixelOperation<T> unaryPixelOperation) where T : struct
    {
        // The accessor stays open for the whole operation and is released when the method returns.
        using var image1Accessor = RawImageLineAccessor<T>.GetReadWriteAccess(image1);
        OnEachPixel(image1Accessor, unaryPixelOperation);
    }

    /// <summary>
    /// Perform image operation on every pixel using pinned memory.
    /// </summary>
    /// <typeparam name="T">Image pixel type</typeparam>
    /// <typeparam name="U">Image pixel type</typeparam>
    /// <param name="image1Accessor">Left hand side image</param>
    /// <param name="image2Accessor">Right hand side image</param>
    /// <param name="binaryPixelOperation">Lambda expression for image operation</param>
    public static void OnEachPixel<T, U>(IMaskImageLineAccess<T> image1Accessor,
        IMaskImageLineAccess<U> image2Accessor,
        BinaryPixelOperation<T, U> binaryPixelOperation) where T : struct where U : struct
    {
        // The sizes are checked before the loop, because rows of the second image are indexed
        // using the first image's width.
        ThrowIfImagesNotSameSize(image1Accessor, image2Accessor);

        for (int j = 0; j < image1Accessor.Height; j++)
        {
            var pixelRow1 = image1Accessor.GetHorizontalLine(j);
            var pixelRow2 = image2Accessor.GetHorizontalLine(j);
            
            for (int i = 0; i < image1Accessor.Width; i++)
            {
                // Only the first image receives results. The second row is read and never written
                // back.
                pixelRow1[i] = binaryPixelOperation(pixelRow1[i], pixelRow2[i]);
            }
            
            image1Accessor.SetHorizontalLine(pixelRow1, j);
        }
    }

    public static void OnEachPixel<T, U>(RawImage image1,
        RawImage image2,
        BinaryPixelOperation<T, U> binaryPixelOperation) where T : struct where U : struct
    {
        // Only the first image is opened for writing, and the others are read-only.
        using var image1Accessor = RawImageLineAccessor<T>.GetReadWriteAccess(image1);
        using var image2Accessor = RawImageLineAccessor<U>.GetReadAccess(image2);

        OnEachPixel(image1Accessor, image2Accessor, binaryPixelOperation);
    }

    /// <summary>
    /// Perform image operation on every pixel using pinned memory.
    /// </summary>
    /// <typeparam name="T">Image pixel type</typeparam>
    /// <typeparam name="U">Image pixel type</typeparam>
    /// <typeparam name="V">Image pixel type</typeparam>
    /// <param name="image1Accessor">Image1</param>
    /// <param name="image2Accessor">Image2</param>
    /// <param name="image3Accessor">Image3</param>
    /// <param name="ternaryPixelOperation">Lambda expression for image operation</param>
    public static void OnEachPixel<T, U, V>(IMaskImageLineAccess<T> image1Accessor,
            IMaskImageLineAccess<U> image2Accessor,
            IMaskImageLineAccess<V> image3Accessor,
            TernaryPixelOperation<T, U, V> ternaryPixelOperation) where T : struct where U : struct where V : struct
    {
        // Checking 1 against 2 and then 2 against 3 is enough, because equal sizes carry over from
        // one pair to the next.
        ThrowIfImagesNotSameSize(image1Accessor, image2Accessor, image3Accessor);

        for (int j = 0; j < image1Accessor.Height; j++)
        {
            var image1Row = image1Accessor.GetHorizontalLine(j);
            var image2Row = image2Accessor.GetHorizontalLine(j);
            var image3Row = image3Accessor.GetHorizontalLine(j);

            for (int i = 0; i < image1Accessor.Width; i++)
            {
                // The result replaces the first image's pixel. The second and third images are
                // only read.
                image1Row[i] = ternaryPixelOperation(image1Row[i], image2Row[i], image3Row[i]);
            }

            image1Accessor.SetHorizontalLine(image1Row, j);
        }
    }

    /// <summary>
    /// The first image receives the result, and the second and third are opened read-only.
    /// </summary>
    public static void OnEachPixel<T, U, V>(RawImage image1,
        RawImage image2,
        RawImage image3,
        TernaryPixelOperation<T, U, V> ternaryPixelOperation) where T : struct where U : struct where V : struct
    {
        using RawImageLineAccessor<T> image1Accessor = RawImageLineAccessor<T>.GetReadWriteAccess(image1);
        using RawImageLineAccessor<U> image2Accessor = RawImageLineAccessor<U>.GetReadAccess(image2);
        using RawImageLineAccessor<V> image3Accessor = RawImageLineAccessor<V>.GetReadAccess(image3);

        OnEachPixel(image1Accessor, image2Accessor, image3Accessor, ternaryPixelOperation);
    }

    private static void ThrowIfImagesNotSameSize<T, U>(IMaskImageLineAccess<T> imageAccessor1,
           IMaskImageLineAccess<U> imageAccessor2) where T : struct where U : struct
    {
        if (imageAccessor1.Width != imageAccessor2.Width || imageAccessor1.Height != imageAccessor2.Height)
        {
            throw new ArgumentException($"Images should be the same size");
        }
    }

    private static void ThrowIfImagesNotSameSize<T, U, V>(IMaskImageLineAccess<T> imageAccessor1,
           IMaskImageLineAccess<U> imageAccessor2,
           IMaskImageLineAccess<V> imageAccessor3) where T : struct where U : struct where V : struct
    {
        ThrowIfImagesNotSameSize(imageAccessor1, imageAccessor2);
        ThrowIfImagesNotSameSize(imageAccessor2, imageAccessor3);
    }
}
