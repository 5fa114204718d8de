using System.Drawing;
using Rendario.Common.Cache;
using Rendario.Imaging;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// Hands out the images of tiles.
    /// </summary>
    public interface ITileImageFactory
    {
        /// <returns>The tile's image, or null where it has none.</returns>
        Reference<RawImage> GetImage(Tile tile);
    }

    /// <summary>
    /// Hands out the image each tile carries.
    /// </summary>
    public class TileImageFactory : ITileImageFactory
    {
        public Reference<RawImage> GetImage(Tile tile)
        {
            if (tile.Image == null)
            {
                return null;
            }
            return new Reference<RawImage>(tile.Image);
        }
    }

    /// <summary>
    /// Measures how far the scene in an image is shifted against a reference image.
    /// </summary>
    public interface IImageShiftDetector
    {
        RawImage ReferenceImage { get; set; }
        PointF GetImageShift(RawImage shiftedImage, out double confidenceScore);
        void Reset();
    }
}
