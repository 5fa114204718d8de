/*
 * Builds blend masks as RawImage objects: empty ones, fully set ones, masks split into two halves,
 * a right triangle in one corner, or a quarter ellipse anchored at a corner. It also paints
 * rectangles or borders into existing masks. Most shapes are drawn as 8-bit unsigned images with
 * 255 marking the set area, then passed through ConvertImage to reach the requested MaskType.
 * Whenever that returns a new image, the 8-bit intermediate is disposed, so the caller owns only
 * the returned image. Pixel writes and recodes go through one lazily created RIPL instance that
 * lives until Dispose.
 */
using Rendario.Imaging;
using Rendario.Stitching.Types;
using System;
using System.Drawing;

namespace Rendario.Stitching.Algorithms.Blending
{
    public class BinaryMaskCreator : IDisposable
    {
        /// <summary>
        /// Backing field for Ripl; stays null until the first drawing or conversion call, and
        /// OnDispose releases it and resets it to null.
        /// </summary>
        RIPL ripl = null;
        RIPL Ripl
        {
            get
            {
                if (ripl == null)
                {
                    ripl = new RIPL();
                }
                return ripl;
            }
        }
        /// <summary>
        /// Only allocates the image in the encoding and bit depth of the mask type; no pixel is
        /// written here, so the contents are whatever RawImage gives a write-only image.
        /// </summary>
        public RawImage CreateEmptyMask(Size size, MaskType maskImageType)
        {
            RawImage empty = new RawImage(size.Width, size.Height, maskImageType.GetEncoding(), maskImageType.GetBitDepth(), RawImage.Access.WRITEONLY);
            return empty;
        }
        /// <summary>
        /// Like the Size overload, this builds the image directly from GetEncoding and GetBitDepth
        /// rather than through ConvertImage.
        /// </summary>
        public RawImage CreateEmptyMask(int width, int height, MaskType maskImageType)
        {
            RawImage empty = new RawImage(width, height, maskImageType.GetEncoding(), maskImageType.GetBitDepth(), RawImage.Access.WRITEONLY);
            return empty;
        }
        public RawImage CreateFilledMask(Size size, MaskType maskImageType)
        {
            return CreateFilledMask(size.Width, size.Height, maskImageType);
        }
        /// <summary>
        /// The fill is done in 8-bit at 255 and then recoded, so for Binary, Int16 and Float the
        /// stored full value is whatever Recode maps 255 to; for Byte the 8-bit image itself is
        /// returned.
        /// </summary>
        public RawImage CreateFilledMask(int width, int height, MaskType maskImageType)
        {
            RawImage empty = new RawImage(width, height, RawImage.Encoding.UNSIGNED, 8, RawImage.Access.WRITEONLY);
            Ripl.Basic.SetTo(empty, 255);
            RawImage old = empty;
            empty = ConvertImage(empty, maskImageType);
            // ConvertImage returns its input for Byte, so this reference check keeps the returned
            // image from being disposed.
            if (old != empty)
            {
                old.Dispose();
            }
            return empty;
        }
        public RawImage CreateHalfStepMask(int imageWidth, int imageHeight, MaskDirection direction, MaskType maskImageType)
        {
            // The int literals 0 and 255 bind to the byte overload, because byte converts
            // implicitly to float but not the other way, so this mask is 8-bit unsigned.
            RawImage mask = CreateHalfStepMask(imageWidth, imageHeight, direction, 0, 255);
            if (maskImageType == MaskType.Byte)
            {
                return mask;
            }
            else
            {
                // Non-byte types are recoded from the 8-bit 0/255 split and the intermediate is
                // disposed; unlike ConvertImage, any MaskType is handed straight to Recode here.
                RawImage converted = Ripl.Conversions.Recode(mask, maskImageType.GetBitDepth(), maskImageType.GetEncoding());
                mask.Dispose();
                return converted;
            }
        }
        /// <summary>
        /// Writes the raw lowValue and highValue into a 32-bit floating image with no conversion.
        /// Horizontal puts lowValue in the left half, Vertical puts it in the top half. Odd sizes
        /// give the extra column or row to the high side, e.g. width 5 splits into columns 0-1 low
        /// and 2-4 high.
        /// </summary>
        public RawImage CreateHalfStepMask(int imageWidth, int imageHeight, MaskDirection direction, float lowValue, float highValue)
        {
            RawImage mask = new RawImage(imageWidth, imageHeight, RawImage.Encoding.FLOATING, 32, RawImage.Access.WRITEONLY);
            switch (direction)
            {
                case MaskDirection.Horizontal:
                    Ripl.Basic.SetTo(mask, lowValue, new Rectangle(0, 0, imageWidth / 2, imageHeight));
                    Ripl.Basic.SetTo(mask, highValue, new Rectangle(imageWidth / 2, 0, imageWidth - imageWidth / 2, imageHeight));
                    break;
                case MaskDirection.Vertical:
                    Ripl.Basic.SetTo(mask, lowValue, new Rectangle(0, 0, imageWidth, imageHeight / 2));
                    Ripl.Basic.SetTo(mask, highValue, new Rectangle(0, imageHeight / 2, imageWidth,
                                                                          imageHeight - imageHeight / 2));
                    break;
                default:
                    throw new NotSupportedException("Unsupported mask direction");
            }
            return mask;
        }
        /// <summary>
        /// Same split and odd-size rule as the float overload, on an 8-bit unsigned image.
        /// </summary>
        public RawImage CreateHalfStepMask(int imageWidth, int imageHeight, MaskDirection direction, byte lowValue, byte highValue)
        {
            RawImage mask = new RawImage(imageWidth, imageHeight, RawImage.Encoding.UNSIGNED, 8, RawImage.Access.WRITEONLY);
            switch (direction)
            {
                case MaskDirection.Horizontal:
                    Ripl.Basic.SetTo(mask, lowValue, new Rectangle(0, 0, imageWidth / 2, imageHeight));
                    Ripl.Basic.SetTo(mask, highValue, new Rectangle(imageWidth / 2, 0, imageWidth - imageWidth / 2, imageHeight));
                    break;
                case MaskDirection.Vertical:
                    Ripl.Basic.SetTo(mask, lowValue, new Rectangle(0, 0, imageWidth, imageHeight / 2));
                    Ripl.Basic.SetTo(mask, highValue, new Rectangle(0, imageHeight / 2, imageWidth,
                                                                          imageHeight - imageHeight / 2));
                    break;
                default:
                    throw new NotSupportedException("Unsupported mask direction");
            }
            return mask;
        }
        /// <summary>
        /// Fills the bottom height rows across the full width; color is boxed and dispatched by
        /// SetRectTo, so at runtime it must be a byte, ushort, int or float.
        /// </summary>
        public void SetBorderBottom(RawImage maskImage, int height, object color)
        {
            int imageHeight = maskImage.Descriptor.Height;
            int imageWidth = maskImage.Descriptor.Width;
            Rectangle bottomArea = new Rectangle(0, imageHeight - height, imageWidth, height);
            SetRectTo(maskImage, bottomArea, color);
        }
        public void SetBorderTop(RawImage maskImage, int height, object color)
        {
            int imageWidth = maskImage.Descriptor.Width;
            Rectangle topArea = new Rectangle(0, 0, imageWidth, height);
            SetRectTo(maskImage, topArea, color);
        }
        public void SetBorderLeft(RawImage maskImage, int width, object color)
        {
            int imageHeight = maskImage.Descriptor.Height;
            Rectangle leftArea = new Rectangle(0, 0, width, imageHeight);
            SetRectTo(maskImage, leftArea, color);
        }
        /// <summary>
        /// The strip starts at the image width minus the given width, so a width of 3 on a 100-wide
        /// mask covers columns 97-99.
        /// </summary>
        public void SetBorderRight(RawImage maskImage, int width, object color)
        {
            int imageHeight = maskImage.Descriptor.Height;
            int imageWidth = maskImage.Descriptor.Width;
            Rectangle rightArea = new Rectangle(imageWidth - width, 0, width, imageHeight);
            SetRectTo(maskImage, rightArea, color);
        }
        public void SetToWhite(RawImage maskImage, Rectangle area)
        {
            // Picks the full-on value for the mask's detected type: 1 for Binary, 255 for Byte,
            // 65535 for Int16 and 1.0 for Float. The integer literals are boxed as int, so
            // SetRectTo takes its int branch for all three integer types.
            MaskType maskType = MaskTypeExtensions.FromRawImage(maskImage);
            switch (maskType)
            {
                case MaskType.Binary:
                    SetRectTo(maskImage, area, 1);
                    break;
                case MaskType.Byte:
                    SetRectTo(maskImage, area, 255);
                    break;
                case MaskType.Int16:
                    SetRectTo(maskImage, area, 65535);
                    break;
                case MaskType.Float:
                    SetRectTo(maskImage, area, 1.0f);
                    break;
                default:
                    throw new NotSupportedException("Unsupported mask type");
            }
        }
        public void SetToBlack(RawImage maskImage, Rectangle area)
        {
            // The literal 0 is boxed as int and written through the int branch whatever the mask's
            // type.
            SetRectTo(maskImage, area, 0);
        }
        /// <summary>
        /// Dispatches on the exact runtime type of the boxed value so the matching RIPL SetTo
        /// overload is called. A double, long or any other type throws NotSupportedException, and a
        /// null color fails when GetType is called on it.
        /// </summary>
        void SetRectTo(RawImage image, Rectangle rect, object color)
        {
            if (color.GetType() == typeof(byte))
            {
                Ripl.Basic.SetTo(image, (byte)color, rect);
            }
            else if (color.GetType() == typeof(ushort))
            {
                Ripl.Basic.SetTo(image, (ushort)color, rect);
            }
            else if (color.GetType() == typeof(int))
            {
                Ripl.Basic.SetTo(image, (int)color, rect);
            }
            else if (color.GetType() == typeof(float))
            {
                Ripl.Basic.SetTo(image, (float)color, rect);
            }
            else
            {
                throw new NotSupportedException("Unsupported mask type");
            }
        }
        /// <summary>
        /// The orthogonalCorner specifies the corner (e.g. BottomLeft) of the image where the orthogonal triangle should be placed. 
        /// </summary>
        public RawImage CreateTriangleMask(Size size, AdjacentPosition orthognalCorner, MaskType imageType)
        {
            return CreateTriangleMask(size.Width, size.Height, orthognalCorner, imageType);
        }
        /// <summary>
        /// Draws the triangle row by row in 8-bit. The slope is width over height, so the boundary
        /// column moves by slope pixels per row and the hypotenuse runs between two opposite
        /// corners. Pixels outside the triangle are not written before conversion.
        /// </summary>
        public RawImage CreateTriangleMask(int imageWidth, int imageHeight, AdjacentPosition orthognalCorner, MaskType imageType)
        {
            RawImage mask = new RawImage(imageWidth, imageHeight, RawImage.Encoding.UNSIGNED, 8, RawImage.Access.WRITEONLY);
            double slope = 1.0 * imageWidth / imageHeight;
            switch (orthognalCorner)
            {
                case AdjacentPosition.BottomLeft:
                case AdjacentPosition.TopRight:
                    for (int y = 0; y < imageHeight; y++)
                    {
                        // BottomLeft fills columns [0, y*slope), so row 0 is empty and rows widen
                        // downwards; TopRight fills the rest of the same row. Example: width 100,
                        // height 50 gives slope 2, so at y = 10 BottomLeft sets columns 0-19 and
                        // TopRight sets 20-99.
                        int breakXOnThisLine = (int)(y * slope);
                        if (orthognalCorner == AdjacentPosition.BottomLeft)
                        {
                            Ripl.Basic.SetTo(mask, 255, new Rectangle(0, y, breakXOnThisLine, 1));
                        }
                        else
                        {
                            Ripl.Basic.SetTo(mask, 255, new Rectangle(breakXOnThisLine, y, imageWidth - breakXOnThisLine, 1));
                        }
                    }
                    break;
                case AdjacentPosition.BottomRight:
                case AdjacentPosition.TopLeft:
                    for (int y = 0; y < imageHeight; y++)
                    {
                        // Mirrored boundary: TopLeft starts with a full row at y = 0 and narrows
                        // downwards, and BottomRight fills the rest of each row. With width 100,
                        // height 50 and y = 10 the boundary is 80, so TopLeft sets columns 0-79.
                        int breakXOnThisLine = imageWidth - (int)(y * slope);
                        if (orthognalCorner == AdjacentPosition.TopLeft)
                        {
                            Ripl.Basic.SetTo(mask, 255, new Rectangle(0, y, breakXOnThisLine, 1));
                        }
                        else
                        {
                            Ripl.Basic.SetTo(mask, 255, new Rectangle(breakXOnThisLine, y, imageWidth - breakXOnThisLine, 1));
                        }
                    }
                    break;
                default:
                    throw new ArgumentException("Must be a corner position", "orthogonalCorner");
            }
            RawImage old = mask;
            mask = ConvertImage(mask, imageType);
            if (mask != old)
            {
                old.Dispose();
            }
            return mask;
        }
        /// <summary>
        /// This method will create an ellipse in one corner of the image. 
        /// </summary>
        public RawImage CreateCircularCornerMask(Size size, AdjacentPosition circleQuadrant, MaskType imageType)
        {
            return CreateCircularCornerMask(size.Width, size.Height, circleQuadrant, imageType);
        }
        /// <summary>
        /// Fills a quarter ellipse with semi-axes imageWidth and imageHeight, centred on the image
        /// corner opposite the named quadrant; e.g. TopRight is the top-right quarter of an ellipse
        /// centred at the bottom-left. Each row's filled length is a * sqrt(1 - d²/h²), where d is
        /// the row's distance from the centre row.
        /// </summary>
        public RawImage CreateCircularCornerMask(int imageWidth, int imageHeight, AdjacentPosition circleQuadrant, MaskType imageType)
        {
            RawImage mask = new RawImage(imageWidth, imageHeight, RawImage.Encoding.UNSIGNED, 8, RawImage.Access.WRITEONLY);
            double a = imageWidth;
            double heightSquared = imageHeight * imageHeight;

            switch (circleQuadrant)
            {
                case AdjacentPosition.TopRight:
                case AdjacentPosition.TopLeft:
                    for (int y = 0; y < imageHeight; y++)
                    {
                        // Measures distance from the bottom row, so the bottom row (distance 0) is
                        // fully filled and the top rows are shortest; heightSquared is a double,
                        // so the division is floating point.
                        int translatedY = imageHeight - y - 1;
                        int breakXOnLine = (int)(a * Math.Sqrt(1 - (translatedY * translatedY) / heightSquared));
                        if (circleQuadrant == AdjacentPosition.TopRight)
                        {
                            Ripl.Basic.SetTo(mask, 255, new Rectangle(0, y, breakXOnLine, 1));
                        }
                        else
                        {
                            Ripl.Basic.SetTo(mask, 255, new Rectangle(imageWidth - breakXOnLine, y, breakXOnLine, 1));
                        }
                    }
                    break;
                case AdjacentPosition.BottomRight:
                case AdjacentPosition.BottomLeft:
                    for (int y = 0; y < imageHeight; y++)
                    {
                        // Bottom quadrants measure from the top row instead. Example: width 100,
                        // height 10, y = 6 gives sqrt(1 - 36/100) = 0.8, so 80 pixels; BottomRight
                        // sets columns 0-79 and BottomLeft sets 20-99.
                        int breakXOnLine = (int)(a * Math.Sqrt(1 - (y * y) / heightSquared));
                        if (circleQuadrant == AdjacentPosition.BottomRight)
                        {
                            Ripl.Basic.SetTo(mask, 255, new Rectangle(0, y, breakXOnLine, 1));
                        }
                        else
                        {
                            Ripl.Basic.SetTo(mask, 255, new Rectangle(imageWidth - breakXOnLine, y, breakXOnLine, 1));
                        }
                    }
                    break;
                default:
                    throw new ArgumentException("Must be a corner position", "circleQuadrant");
            }
            RawImage old = mask;
            mask = ConvertImage(mask, imageType);
            if (mask != old)
            {
                old.Dispose();
            }
            return mask;
        }
        /// <summary>
        /// Maps the 8-bit 0/255 drawing to the requested mask type. Byte returns the same instance
        /// and the other cases return Recode's result, which is why callers compare references
        /// before disposing the input; any other MaskType throws.
        /// </summary>
        RawImage ConvertImage(RawImage image, MaskType imageType)
        {
            switch (imageType)
            {
                case MaskType.Byte:
                    return image;
                case MaskType.Binary:
                    return Ripl.Conversions.Recode(image, 1, RawImage.Encoding.UNSIGNED);
                case MaskType.Int16:
                    return Ripl.Conversions.Recode(image, 16, RawImage.Encoding.UNSIGNED);
                case MaskType.Float:
                    return Ripl.Conversions.Recode(image, 32, RawImage.Encoding.FLOATING);
                default:
                    throw new NotSupportedException("MaskType not supported by this method");
            }
        }
        bool disposed = false;
        /// <summary>
        /// Runs the release only once; repeat calls do nothing, and finalization is suppressed
        /// because the RIPL has already been released.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }
        /// <summary>
        /// Only the RIPL is released, and only when called from Dispose; the finalizer passes false
        /// and touches nothing. Because the field is reset to null, a later mask call would lazily
        /// create a new RIPL.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing && ripl != null)
            {
                ripl.Dispose();
                ripl = null;
            }
        }
        ~BinaryMaskCreator()
        {
            OnDispose(false);
        }
    }
}
