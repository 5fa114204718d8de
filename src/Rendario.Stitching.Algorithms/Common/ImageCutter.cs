/*
 * Cuts rectangular parts out of a single RawImage: edge strips, corners, the interior left after
 * removing borders, or any in-bounds rectangle. Each instance method checks its sizes against the
 * image dimensions read at construction. It then copies the region through a lazily created RIPL
 * instance, whose Conversions.Copy produces a new RawImage, and Dispose releases that instance.
 * The static helpers place a second image at an offset from the first and compute their overlap in
 * both images' coordinates. They cut the matching parts through a temporary cutter that is
 * disposed after each cut.
 */
using System;
using System.Drawing;

using Rendario.Imaging;

namespace Rendario.Stitching.Algorithms.Common
{
    public class ImageCutter : IDisposable
    {
        private readonly RawImage image;
        public RawImage          Image => image;
        
        /// <summary>
        /// Cached from the descriptor at construction; every range check and every right or bottom
        /// offset uses these values.
        /// </summary>
        private readonly int imageHeight, imageWidth;

        private RIPL ripl;
        /// <summary>
        /// Creates the RIPL instance on first use, so a cutter that never cuts never creates one;
        /// Dispose resets the field to null.
        /// </summary>
        private RIPL Ripl
        {
            get
            {
                if (ripl == null) ripl = new RIPL();
                return ripl;
            }
        }

        /// <summary>
        /// Format strings whose {0} is filled with the offending parameter name.
        /// </summary>
        private const string ExceptionMessageSizeTooSmall = "{0} cannot be smaller than 1";
        private const string ExceptionMessageSizeTooBig = "{0} cannot exceed image dimensions";

        public ImageCutter(RawImage image)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));

            this.image  = image;
            imageHeight = image.Descriptor.Height;
            imageWidth = image.Descriptor.Width;
        }

        /// <summary>
        /// borderWidth must lie in 1 to the image width; the strip always spans the full image
        /// height.
        /// </summary>
        public RawImage GetLeft(int borderWidth)
        {
            ThrowIfWidthOutOfRange(borderWidth, nameof(borderWidth));

            Rectangle cutRect = new Rectangle(0, 0, borderWidth, imageHeight);
            return Cut(cutRect);
        }

        public RawImage GetRight(int borderWidth)
        {
            ThrowIfWidthOutOfRange(borderWidth, nameof(borderWidth));

            // Example: a 640-wide image with borderWidth 32 gives a strip from x = 608 to 640.
            Rectangle cutRect = new Rectangle(imageWidth - borderWidth, 0, borderWidth, imageHeight);
            return Cut(cutRect);
        }

        public RawImage GetTop(int borderHeight)
        {
            ThrowIfHeightOutOfRange(borderHeight, nameof(borderHeight));

            Rectangle cutRect = new Rectangle(0, 0, imageWidth, borderHeight);
            return Cut(cutRect);
        }

        public RawImage GetBottom(int borderHeight)
        {
            ThrowIfHeightOutOfRange(borderHeight, nameof(borderHeight));

            Rectangle cutRect = new Rectangle(0, imageHeight - borderHeight, imageWidth, borderHeight);
            return Cut(cutRect);
        }

        public RawImage GetTopLeft(int cornerWidth, int cornerHeight)
        {
            ThrowIfCornerSizeOutOfRange(cornerWidth, cornerHeight);

            Rectangle cutRect = new Rectangle(0, 0, cornerWidth, cornerHeight);
            return Cut(cutRect);
        }

        public RawImage GetTopRight(int cornerWidth, int cornerHeight)
        {
            ThrowIfCornerSizeOutOfRange(cornerWidth, cornerHeight);

            Rectangle cutRect = new Rectangle(imageWidth - cornerWidth, 0, cornerWidth, cornerHeight);
            return Cut(cutRect);
        }

        public RawImage GetBottomLeft(int cornerWidth, int cornerHeight)
        {
            ThrowIfCornerSizeOutOfRange(cornerWidth, cornerHeight);

            Rectangle cutRect = new Rectangle(0, imageHeight - cornerHeight, cornerWidth, cornerHeight);
            return Cut(cutRect);
        }

        public RawImage GetBottomRight(int cornerWidth, int cornerHeight)
        {
            ThrowIfCornerSizeOutOfRange(cornerWidth, cornerHeight);

            Rectangle cutRect = new Rectangle(imageWidth - cornerWidth,
                                              imageHeight - cornerHeight,
                                              cornerWidth,
                                              cornerHeight);

            return Cut(cutRect);
        }

        public RawImage GetWithoutBorders(int borderWidth, int borderHeight)
        {
            // Checking twice the border plus one keeps at least one pixel between the two borders:
            // for a width of 10, borderWidth 4 passes and leaves 2 columns, while 5 throws. A
            // border of 0 passes and keeps the full width, and the parameter name in the message
            // gets a "*2" suffix.
            ThrowIfWidthOutOfRange(borderWidth * 2 + 1, nameof(borderWidth) + "*2");
            ThrowIfHeightOutOfRange(borderHeight * 2 + 1, nameof(borderHeight) + "*2");

            Rectangle cutRect = new Rectangle(borderWidth,
                borderHeight,
                imageWidth - 2 * borderWidth,
                imageHeight - 2 * borderHeight);

            return Cut(cutRect);
        }

        /// <summary>
        /// Rectangle.Empty or a zero width or height returns null before any bounds check; any
        /// other rectangle outside the image throws.
        /// </summary>
        public RawImage GetImagePart(Rectangle rectangle)
        {
            if (IsEmptyOrZeroSize(rectangle)) return null;

            ThrowIfRectangleOutOfRange(rectangle);

            RawImage cropped = null;
            // A rectangle with negative width or height can pass the containment test, and this
            // guard returns null for it instead of cutting.
            if (HasHeight(rectangle) && HasWidth(rectangle))
                cropped = Cut(rectangle);

            return cropped;
        }

        public static bool IsEmptyOrZeroSize(Rectangle rectangle)
        {
            return rectangle == Rectangle.Empty || rectangle.Height == 0 || rectangle.Width == 0;
        }

        /// <summary>
        /// Reports containment without throwing, so callers can test a rectangle before calling
        /// GetImagePart.
        /// </summary>
        public bool IsValidCut(Rectangle rectangle)
        {
            return IsRectangleInRange(rectangle);
        }

        /// <summary>
        /// Wraps a throwaway cutter so its RIPL instance is disposed once the part has been copied.
        /// </summary>
        public static RawImage GetImagePart(RawImage image, Rectangle rectangle)
        {
            using (ImageCutter cutter = new ImageCutter(image))
            return cutter.GetImagePart(rectangle);
        }

        public static Rectangle GetImageRect(RawImage image)
        {
            return GetImageRect(image, new Point(0, 0));
        }

        public static Rectangle GetImageRect(RawImage image, Point imageOffset)
        {
            return new Rectangle(imageOffset, image.Descriptor.Size);
        }

        public static Rectangle GetOverlapRect(RawImage image,
                                               RawImage otherImage,
                                               Point offsetOfOtherImage)
        {
            Rectangle dummy;
            return GetOverlapRect(image, otherImage, offsetOfOtherImage, out dummy);
        }

        /// <summary>
        /// The first image sits at the origin and the other at offsetOfOtherImage. The result is
        /// the overlap in the first image's pixels, and overlapOtherImage is the same region in the
        /// other image's pixels. Both stay Rectangle.Empty when the images merely touch or are
        /// apart, because IntersectsWith requires a shared area.
        /// </summary>
        public static Rectangle GetOverlapRect(RawImage image,
                                               RawImage otherImage,
                                               Point offsetOfOtherImage,
                                               out Rectangle overlapOtherImage)
        {
            Rectangle imageRect      = GetImageRect(image);
            Rectangle otherImageRect = GetImageRect(otherImage, offsetOfOtherImage);

            Rectangle overlap = Rectangle.Empty;
            overlapOtherImage = Rectangle.Empty;

            if (imageRect.IntersectsWith(otherImageRect))
            {
                overlap = Rectangle.Intersect(imageRect, otherImageRect);

                // Shifting the first image by the negated offset expresses it in the other image's
                // coordinates. Example: two 100x80 images with offset (60, 10) give overlap (60,
                // 10, 40, 70); shifting the first to (-60, -10) gives overlapOtherImage (0, 0, 40,
                // 70).
                Rectangle imageIntersectRect  = new Rectangle(PointMath.Negate(otherImageRect.Location), imageRect.Size);
                Rectangle otherIntersectRect  = new Rectangle(new Point(0, 0), otherImageRect.Size);
                overlapOtherImage             = Rectangle.Intersect(imageIntersectRect, otherIntersectRect);
            }

            return overlap;
        }

        public static RawImage GetOverlap(RawImage image, RawImage otherImage, Point offsetOfOtherImage)
        {
            Rectangle overlapRect = GetOverlapRect(image, otherImage, offsetOfOtherImage);
            // Without an overlap the method returns null before any cutter is created.
            if (overlapRect == Rectangle.Empty) return null;

            return GetImagePart(image, overlapRect);
        }

        public static RawImage GetOverlap(RawImage image, RawImage otherImage, Point offsetOfOtherImage, out RawImage overlapOtherImage)
        {
            Rectangle overlapOtherImageRect;
            Rectangle overlapRect = GetOverlapRect(image, otherImage, offsetOfOtherImage, out overlapOtherImageRect);

            RawImage overlapImage = null;
            overlapOtherImage     = null;

            // Both parts are cut only when the images overlap; otherwise both results remain null.
            if (overlapRect != Rectangle.Empty)
            {
                overlapImage      = GetImagePart(image, overlapRect);
                overlapOtherImage = GetImagePart(otherImage, overlapOtherImageRect);
            }

            return overlapImage;
        }

        /// <summary>
        /// Every public cut ends here after its own checks have passed; the region is copied by
        /// RIPL's Conversions.Copy.
        /// </summary>
        private RawImage Cut(Rectangle cutRect)
        {
            RawImage croppedImage = Ripl.Conversions.Copy(image, cutRect);
            return croppedImage;
        }

        private bool HasHeight(Rectangle rect)
        {
            return rect.Height > 0;
        }

        private bool HasWidth(Rectangle rect)
        {
            return rect.Width > 0;
        }

        private void ThrowIfHeightOutOfRange(int height, string paramName)
        {
            if (height < 1)
                throw new ArgumentOutOfRangeException(paramName, string.Format(ExceptionMessageSizeTooSmall, paramName));

            if (height > imageHeight)
                throw new ArgumentOutOfRangeException(paramName, string.Format(ExceptionMessageSizeTooBig, paramName));
        }

        private void ThrowIfWidthOutOfRange(int width, string paramName)
        {
            if (width < 1)
                throw new ArgumentOutOfRangeException(paramName, string.Format(ExceptionMessageSizeTooSmall, paramName));

            if (width > imageWidth)
                throw new ArgumentOutOfRangeException(paramName, string.Format(ExceptionMessageSizeTooBig, paramName));
        }

        private void ThrowIfCornerSizeOutOfRange(int cornerWidth, int cornerHeight)
        {
            ThrowIfSizeOutOfRange(cornerWidth, cornerHeight, nameof(cornerWidth), nameof(cornerHeight));
        }

        /// <summary>
        /// Both minimums are checked before either maximum, so a width of 0 paired with an
        /// oversized height reports the width.
        /// </summary>
        private void ThrowIfSizeOutOfRange(int width, int height, string widthName, string heightName)
        {
            if (width < 1)
                throw new ArgumentOutOfRangeException(widthName, string.Format(ExceptionMessageSizeTooSmall, widthName));

            if (height < 1)
                throw new ArgumentOutOfRangeException(heightName, string.Format(ExceptionMessageSizeTooSmall, heightName));

            if (width > imageWidth)
                throw new ArgumentOutOfRangeException(widthName, string.Format(ExceptionMessageSizeTooBig, widthName));

            if (height > imageHeight)
                throw new ArgumentOutOfRangeException(heightName, string.Format(ExceptionMessageSizeTooBig, heightName));
        }

        private void ThrowIfRectangleOutOfRange(Rectangle rectangle)
        {
            if (IsRectangleInRange(rectangle) == false)
                throw new ArgumentOutOfRangeException(nameof(rectangle), "cut rectangle is not within image bounds");
        }

        /// <summary>
        /// Rectangle.Contains accepts a rectangle that touches the image edges, so a cut of the
        /// entire image is in range.
        /// </summary>
        private bool IsRectangleInRange(Rectangle rectangle)
        {
            Rectangle self = new Rectangle(0, 0, imageWidth, imageHeight);
            return self.Contains(rectangle);
        }

        #region IDisposable Support

        private bool disposedValue = false;

        /// <summary>
        /// The disposedValue flag makes repeated calls do nothing, and the RIPL instance is
        /// released only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (ripl != null)
                    {
                        ripl.Dispose();
                        ripl = null;
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
