using Rendario.Imaging;

namespace Rendario.Stitching.Utility
{
    public static class ImageComparer
    {
        public static bool EqualSize(RawImage image1, RawImage image2) => image1.Descriptor.Size == image2.Descriptor.Size;
    }
}
