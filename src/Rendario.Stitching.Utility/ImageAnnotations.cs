/*
 * Marks tile images for inspection by copying them and setting chosen pixels to the brightest
 * value their format allows. The input image is left unchanged.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Rendario.Imaging;

namespace Rendario.Stitching.Utility
{
    /// <summary>
    /// Draws diagnostic marks into copies of tile images, in the brightest value of the image's format.
    /// </summary>
    public static class ImageAnnotations
    {
        /// <summary>
        /// Draws a border of the line width along the edges.
        /// </summary>
        public static RawImage DrawBorder(RawImage image, int lineWidth)
        {
            RawImage annotated = image.Clone();
            // The strips are top, bottom, left and right. For a 100 x 80 image with width 2 they
            // are (0,0,100,2), (0,78,100,2), (0,0,2,80) and (98,0,2,80), and the corners are set
            // twice.
            int width = image.Descriptor.Width, height = image.Descriptor.Height;
            using (var ripl = new RIPL())
            {
                foreach (var line in new[]
                {
                    new Rectangle(0, 0, width, lineWidth), new Rectangle(0, height - lineWidth, width, lineWidth),
                    new Rectangle(0, 0, lineWidth, height), new Rectangle(width - lineWidth, 0, lineWidth, height)
                })
                {
                    ripl.Basic.SetTo(annotated, GetBrightestValue(image), line);
                }
            }
            return annotated;
        }

        /// <summary>
        /// Draws the label at the top left corner with the font.
        /// </summary>
        public static RawImage DrawLabel(RawImage image, string label, Font font)
        {
            RawImage annotated = image.Clone();
            using (var ripl = new RIPL())
            using (var bitmap = new Bitmap(image.Descriptor.Width, image.Descriptor.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    // White text on black lets a single channel tell text from background. Text
                    // that runs beyond the image size is cut off.
                    graphics.Clear(Color.Black);
                    graphics.DrawString(label, font, Brushes.White, 0, 0);
                }
                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        // Pixels past half brightness count as text, including the brighter
                        // antialiased edges, and each is set one at a time.
                        if (bitmap.GetPixel(x, y).R > 127)
                        {
                            ripl.Basic.SetTo(annotated, GetBrightestValue(image), new Rectangle(x, y, 1, 1));
                        }
                    }
                }
            }
            return annotated;
        }

        private static double GetBrightestValue(RawImage image)
        {
            if (image.Descriptor.Encoding == RawImage.Encoding.FLOATING)
            {
                return 1.0;
            }
            // 12 bits gives 4095 and 8 bits gives 255. Depths over 16 are capped at 65535.
            return (1 << System.Math.Min(image.Descriptor.Bits, 16)) - 1;
        }
    }
}
