using Rendario.Imaging;

namespace Rendario.Stitching.Utility
{
    /// <summary>
    /// Compares the formats of images.
    /// </summary>
    public static class ImageComparer
    {
        public static bool EqualSize(RawImage image1, RawImage image2)
        {
            return image1.Descriptor.Size == image2.Descriptor.Size;
        }
    }
}
