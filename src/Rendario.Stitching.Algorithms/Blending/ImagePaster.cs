/*
 * Writes RawImage tiles into a large canvas image at a fractional position rounded to whole
 * pixels. Paste skips tiles that miss the canvas and writes tiles that fit wholly in one step. For
 * a tile that sticks out, it computes the canvas rectangle the tile covers and the matching
 * rectangle inside the tile, then copies that part and writes it. The rectangle helpers are public
 * so callers can predict the same areas, and all of them round the position through
 * ToIntegerPasteRectangle. The RIPL instance used for copying is created on first use and released
 * by Dispose.
 */
using Maps.Common.LargeImage;
using Rendario.Imaging;
using System;
using System.Drawing;

namespace Rendario.Stitching.Algorithms.Blending
{
    public class ImagePaster : IDisposable
    {
        public ILargeImage Canvas{ get; set; }

        /// <summary>
        /// Rebuilt from Canvas on each access, so it follows the current canvas size.
        /// </summary>
        private Rectangle CanvasRectangle { get { return new Rectangle(0, 0, Canvas.Width, Canvas.Height); } }

        private RIPL ripl;
        private RIPL Ripl { get{ if (ripl == null) ripl = new RIPL(); return ripl;}}
        public ImagePaster(ILargeImage canvas)
        {
            Canvas = canvas;
        }

        /// <summary>
        /// The cut-out copy made for a clipped tile is disposed here; imageToPaste itself is left
        /// to the caller.
        /// </summary>
        public void Paste(RawImage imageToPaste, PointF pixelPosition)
        {
            if (IsOutOfCanvasBounds(imageToPaste, pixelPosition))
                return;

            Point destinationPoint = Point.Round(pixelPosition);

            if (IsClipped(imageToPaste, pixelPosition) == false)
                Canvas.SetImageData(destinationPoint.X, destinationPoint.Y, imageToPaste);
            else
            {
                // The destination and source rectangles have the same size, because both are the
                // overlap of tile and canvas, once in canvas coordinates and once in tile
                // coordinates.
                Rectangle destinationRectangle = AffectedAreaInCanvas(imageToPaste, pixelPosition);
                Rectangle sourceRectangle = ActualImagePartBeingPasted(imageToPaste, pixelPosition);
                var imageToPasteCut = GetImagePart(imageToPaste, sourceRectangle);
                Canvas.SetImageData(destinationRectangle.X, destinationRectangle.Y, imageToPasteCut);
                imageToPasteCut.Dispose();
            }
        }

        public Rectangle AffectedAreaInCanvas(RawImage imageToPaste, PointF pixelPosition)
        {
            Rectangle imageRectangle = GetImageRectangle(imageToPaste, pixelPosition);
            return AffectedAreaInCanvas(imageRectangle);
        }

        public Rectangle AffectedAreaInCanvas(Rectangle imageRectangle)
        {
            return Rectangle.Intersect(CanvasRectangle, imageRectangle);
        }

        public Rectangle ActualImagePartBeingPasted(RawImage imageToPaste, PointF pixelPosition)
        {
            Rectangle imageRectangle = GetImageRectangle(imageToPaste, pixelPosition);
            return ActualImagePartBeingPasted(imageRectangle);
        }

        /// <summary>
        /// Moves the canvas into the tile's coordinates and intersects it with the tile. Example: a
        /// canvas of 100x100 and a 30x20 tile at (-10, 90). The canvas becomes (10, -90, 100, 100)
        /// and the tile (0, 0, 30, 20), giving (10, 0, 20, 10). AffectedAreaInCanvas gives the
        /// matching (0, 90, 20, 10).
        /// </summary>
        public Rectangle ActualImagePartBeingPasted(Rectangle imageRectangle)
        {
            Rectangle canvasSource = CanvasRectangle;
            Rectangle imageDestination = imageRectangle;
            canvasSource.Location = new Point(-imageRectangle.X, -imageRectangle.Y);
            imageDestination.Location = new Point(0, 0);
            return Rectangle.Intersect(imageDestination, canvasSource);
        }

        /// <summary>
        /// True when any part of the tile lies outside the canvas, including tiles that miss it
        /// entirely.
        /// </summary>
        public bool IsClipped(RawImage imageToPaste, PointF pixelPosition)
        {
            Rectangle destinationRectangle = GetImageRectangle(imageToPaste, pixelPosition);
            return CanvasRectangle.Contains(destinationRectangle) == false;
        }

        /// <summary>
        /// True only when the tile and the canvas share no pixel.
        /// </summary>
        public bool IsOutOfCanvasBounds(RawImage imageToPaste, PointF pixelPosition)
        {
            Rectangle destinationRectangle = GetImageRectangle(imageToPaste, pixelPosition);
            return CanvasRectangle.IntersectsWith(destinationRectangle) == false;
        }

        /// <summary>
        /// Returns a new copy of the part, and throws ArgumentOutOfRangeException when any of the
        /// rectangle falls outside the tile.
        /// </summary>
        public RawImage GetImagePart(RawImage tileImage, Rectangle cutRectangle)
        {
            Rectangle tileImageRectangle = new Rectangle(0, 0, tileImage.Descriptor.Width,
                tileImage.Descriptor.Height);

            if (tileImageRectangle.Contains(cutRectangle))
                return Ripl.Conversions.Copy(tileImage, cutRectangle);

            throw new ArgumentOutOfRangeException("Rectangle not within image boundaries");
        }

        /// <summary>
        /// Rounds both location and size before the bounds check, so a rectangle that is off by a
        /// fraction can pass or fail depending on the rounding.
        /// </summary>
        public RawImage GetImagePart(RawImage tileImage, RectangleF cutRectangle)
        {
            Rectangle roundedRect = Rectangle.Round(cutRectangle);
            Rectangle tileImageRectangle = new Rectangle(0, 0, tileImage.Descriptor.Width,
                tileImage.Descriptor.Height);

            if (tileImageRectangle.Contains(roundedRect))
                return Ripl.Conversions.Copy(tileImage, roundedRect);

            throw new ArgumentOutOfRangeException("Fractional Rectangle is not within image boundaries after rounding.");
        }

        /// <summary>
        /// Only the position is rounded; width and height come from the image descriptor.
        /// </summary>
        public Rectangle GetImageRectangle(RawImage image, PointF imageOffset)
        {
            return ToIntegerPasteRectangle(imageOffset, new Size(image.Descriptor.Width, image.Descriptor.Height));            
        }
        public Rectangle GetImageRectangle(Size imageSize, PointF imageOffset)
        {
            return ToIntegerPasteRectangle(imageOffset, imageSize);
        }
        /// <summary>
        /// Pastes into an in-memory destination instead of the canvas, using its own short-lived
        /// RIPL. Tiles that do not overlap the destination are skipped.
        /// </summary>
        public static void PasteInto(RawImage destination, RawImage imageToPaste, PointF pixelPosition)
        {
            Point pastePosition = Point.Round(pixelPosition);
            Rectangle rectInDestinationMap = new Rectangle(0, 0, destination.Descriptor.Width, destination.Descriptor.Height);
            Rectangle pasteRectangle = new Rectangle(pastePosition, new Size(imageToPaste.Descriptor.Width, imageToPaste.Descriptor.Height));

            if (rectInDestinationMap.IntersectsWith(pasteRectangle))
            {
                var ripl = new RIPL();
                ripl.Conversions.Paste(destination, imageToPaste, pastePosition);
                ripl.Dispose();
            }
        }

        /// <summary>
        /// Example: location (10.6, 3.2) with size 30x20 gives the rectangle (11, 3, 30, 20).
        /// </summary>
        public static Rectangle ToIntegerPasteRectangle(PointF location, Size imageSize)
        {
            return new Rectangle(Point.Round(location), imageSize);
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Canvas is only set to null, not disposed.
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

                    Canvas = null;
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
