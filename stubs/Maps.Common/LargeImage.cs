// Stand-in for the maker's Maps.Common.LargeImage: the stitching canvas, held in memory as one RawImage.
using System.Drawing;
using Rendario.Imaging;

namespace Maps.Common.LargeImage
{
    public interface ILargeImage
    {
        int Width { get; }
        int Height { get; }
        RawImage GetImageData(Rectangle area);
        void SetImageData(int x, int y, RawImage imageData);
    }

    public interface ILargeImageFactory
    {
        ILargeImage Create(Size size, RawImage.Encoding encoding, int bits);
    }

    public class LargeRawImageFactory : ILargeImageFactory
    {
        public ILargeImage Create(Size size, RawImage.Encoding encoding, int bits)
        {
            return new LargeRawImage(new RawImage(size.Width, size.Height, encoding, bits, RawImage.Access.READWRITE));
        }
    }

    public class LargeRawImage : ILargeImage
    {
        private readonly RawImage image;
        private readonly RIPL ripl = new RIPL();

        public LargeRawImage(RawImage image)
        {
            this.image = image;
        }

        public int Width => image.Descriptor.Width;

        public int Height => image.Descriptor.Height;

        public RawImage GetImageData(Rectangle area) => ripl.Conversions.Copy(image, area);

        public void SetImageData(int x, int y, RawImage imageData) => ripl.Conversions.Paste(image, imageData, new Point(x, y));
    }
}
