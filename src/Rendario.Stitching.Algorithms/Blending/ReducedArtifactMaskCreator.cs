/*
 * Builds byte masks for blending the overlap between neighbouring images: left and top base masks
 * made from a two-valued half step (255 and 0), and single-corner masks. Anti-artifact corners are
 * optional patches pasted over the edges of a left or top mask. For each requested corner, the
 * code derives a patch size from AntiArtifactCornerSize and the mask dimensions, builds a patch of
 * the current AntiArtifactCornerShape and pastes it flush with that corner. Right and bottom masks
 * are the left or top mask with the same corners, inverted in place afterwards. CombineMasks
 * merges a second mask into an existing one over their overlap.
 */
using System;
using System.Linq;
using Rendario.Imaging;
using Rendario.Stitching.Types;
using System.Drawing;

namespace Rendario.Stitching.Algorithms.Blending
{
    /// <summary>
    /// The two public properties control every corner patch and are read when each mask is built,
    /// so changing them between calls affects only later masks.
    /// </summary>
    public class ReducedArtifactMaskCreator : IDisposable
    {
        public enum CornerShape
        {
            Circular,
            Triangular,
            Rectangular
        }

        /// <summary>
        /// Created lazily by the Ripl property and released in OnDispose; it stays null until first
        /// access.
        /// </summary>
        private RIPL ripl;
        private RIPL Ripl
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

        private bool disposed = false;

        /// <summary>
        /// Upper bound in pixels on a patch's extent along the edge; it is clamped to a third of
        /// the mask's height for left masks and to a third of its width for top masks.
        /// </summary>
        public int AntiArtifactCornerSize { get; set; }

        public ReducedArtifactMaskCreator.CornerShape AntiArtifactCornerShape { get; set; }

        /// <summary>
        /// Defaults: corner patches up to 20 pixels, triangular.
        /// </summary>
        public ReducedArtifactMaskCreator()
        {
            AntiArtifactCornerSize = 20;
            AntiArtifactCornerShape = CornerShape.Triangular;
        }

        /// <summary>
        /// Returns a new mask owned by the caller; a null or empty corner list gives the plain base
        /// mask, and positions other than the four corners are ignored.
        /// </summary>
        public Rendario.Imaging.RawImage CreateLeftMask(Size size, params AdjacentPosition[] antiArtifactCorners)
        {
            var mask = CreateLeftBaseMask(size);
            if (antiArtifactCorners != null && antiArtifactCorners.Length > 0)
            {
                AddAntiArtifactCornersToLeftMask(antiArtifactCorners, mask);
            }
            return mask;
        }

        /// <summary>
        /// Same as CreateLeftMask with the same arguments, followed by an in-place inversion of the
        /// result.
        /// </summary>
        public Rendario.Imaging.RawImage CreateRightMask(Size size, params AdjacentPosition[] antiArtifactCorners)
        {
            var mask = CreateLeftMask(size, antiArtifactCorners);
            MaskFilters filters = new MaskFilters();
            filters.InverseMaskInPlace(mask);
            return mask;
        }

        /// <summary>
        /// Top counterpart of CreateLeftMask: a vertical base mask, with corner patches sized by
        /// GetCornerSizeForTopMask.
        /// </summary>
        public Rendario.Imaging.RawImage CreateTopMask(Size size, params AdjacentPosition[] antiArtifactCorners)
        {
            var mask = CreateTopBaseMask(size);
            if (antiArtifactCorners != null && antiArtifactCorners.Length > 0)
            {
                AddAntiArtifactCornersToTopMask(antiArtifactCorners, mask);
            }
            return mask;
        }

        /// <summary>
        /// Same as CreateTopMask with the same arguments, followed by an in-place inversion of the
        /// result.
        /// </summary>
        public Rendario.Imaging.RawImage CreateBottomMask(Size size, params AdjacentPosition[] antiArtifactCorners)
        {
            var mask = CreateTopMask(size, antiArtifactCorners);
            MaskFilters filters = new MaskFilters();
            filters.InverseMaskInPlace(mask);
            return mask;
        }

        /// <summary>
        /// Any position for which IsCornerPosition is false throws ArgumentException before a mask
        /// is allocated.
        /// </summary>
        public Rendario.Imaging.RawImage CreateCornerMask(Size size, AdjacentPosition corner)
        {
            if (!corner.IsCornerPosition())
            {
                throw new ArgumentException("Not a corner position", "corner");
            }
            return CreateActualCornerMask(corner, size);
        }

        public Rendario.Imaging.RawImage CreateEmptyMask(Size size)
        {
            BinaryMaskCreator creator = new BinaryMaskCreator();
            return creator.CreateEmptyMask(size, MaskType.Byte);
        }

        public Rendario.Imaging.RawImage CreateFilledMask(Size size)
        {
            BinaryMaskCreator creator = new BinaryMaskCreator();
            return creator.CreateFilledMask(size, MaskType.Byte);
        }

        /// <summary>
        /// Modifies sourceMask in place: the region overlapping maskToAdd placed at offset is cut
        /// out, combined with the matching part of maskToAdd through BooleanAdd, and pasted back at
        /// the overlap rectangle's location.
        /// </summary>
        public void CombineMasks(RawImage sourceMask, RawImage maskToAdd, Point offset)
        {
            RawImage destMask;
            RawImage sourceMaskOverlap = Common.ImageCutter.GetOverlap(sourceMask, maskToAdd, offset, out destMask);
            MaskBooleanOperations.BooleanAdd(sourceMaskOverlap, destMask);
            ImagePaster.PasteInto(sourceMask, sourceMaskOverlap, Common.ImageCutter.GetOverlapRect(sourceMask, maskToAdd, offset).Location);
        }

        /// <summary>
        /// Horizontal half step with the values 255 and 0, at the full requested size.
        /// </summary>
        private RawImage CreateLeftBaseMask(Size size)
        {
            BinaryMaskCreator creator = new BinaryMaskCreator();
            return creator.CreateHalfStepMask(size.Width, size.Height, MaskDirection.Horizontal, 255, 0);
        }

        /// <summary>
        /// Each corner is tested separately, so a duplicate in the array still pastes that corner
        /// once; corners are added in the fixed order top-left, bottom-left, top-right,
        /// bottom-right, whatever order the caller used.
        /// </summary>
        private void AddAntiArtifactCornersToLeftMask(AdjacentPosition[] antiArtifactCorners, RawImage mask)
        {
            if (antiArtifactCorners.Contains(AdjacentPosition.TopLeft))
            {
                AddTopLeftCornerForLeftMask(mask);
            }
            if (antiArtifactCorners.Contains(AdjacentPosition.BottomLeft))
            {
                AddBottomLeftCornerForLeftMask(mask);
            }

            if (antiArtifactCorners.Contains(AdjacentPosition.TopRight))
            {
                AddTopRightCornerForLeftMask(mask);
            }
            if (antiArtifactCorners.Contains(AdjacentPosition.BottomRight))
            {
                AddBottomRightCornerToLeftMask(mask);
            }
        }

        /// <summary>
        /// For a 101 x 90 mask and corner size 20: the height is min(20, 90 / 3) = 20, and the
        /// width is 101 / 2 = 50 for left corners and 101 - 50 = 51 for right ones, so left and
        /// right patches on one edge cover all 101 columns. The height clamp keeps top and bottom
        /// patches on the same side from overlapping, since 2 * (H / 3) never exceeds H.
        /// </summary>
        private Size GetCornerSizeForLeftMask(RawImage mask, AdjacentPosition corner)
        {
            int yValue = Math.Min(AntiArtifactCornerSize, mask.Descriptor.Height / 3);
            int xValue = mask.Descriptor.Width / 2;

            if (corner.IsRightwards())
            {
                xValue = mask.Descriptor.Width - xValue;
            }
            return new Size(xValue, yValue);
        }
        
        /// <summary>
        /// Right-side corners of the left mask use a filled patch for Rectangular and an inverted
        /// circular patch for Circular; this one is pasted flush with the bottom-right corner at (W
        /// - w, H - h), and the temporary patch is disposed after pasting.
        /// </summary>
        private void AddBottomRightCornerToLeftMask(RawImage mask)
        {
            var creator = new BinaryMaskCreator();

            var size = GetCornerSizeForLeftMask(mask, AdjacentPosition.BottomRight);

            RawImage cornerMask = null;
            switch (AntiArtifactCornerShape)
            {
                case CornerShape.Rectangular:
                    cornerMask = creator.CreateFilledMask(size, MaskType.Byte);
                    break;
                case CornerShape.Triangular:
                    cornerMask = creator.CreateTriangleMask(size, AdjacentPosition.BottomLeft, MaskType.Byte);
                    break;
                case CornerShape.Circular:
                    cornerMask = creator.CreateCircularCornerMask(size, AdjacentPosition.BottomLeft, MaskType.Byte);
                    MaskFilters filters = new MaskFilters();
                    filters.InverseMaskInPlace(cornerMask);
                    break;
                default:
                    throw new NotSupportedException("Unknown corner shape");
            }
            
            ImagePaster.PasteInto(mask, cornerMask, new PointF(mask.Descriptor.Width - size.Width, mask.Descriptor.Height - size.Height));
            cornerMask.Dispose();
        }

        /// <summary>
        /// Same as the bottom-right case, but anchored to the top edge at (W - w, 0), with the
        /// triangle and circle built for TopLeft.
        /// </summary>
        private void AddTopRightCornerForLeftMask(RawImage mask)
        {
            var creator = new BinaryMaskCreator();

            var size = GetCornerSizeForLeftMask(mask, AdjacentPosition.TopRight);

            RawImage cornerMask = null;
            switch (AntiArtifactCornerShape)
            {
                case CornerShape.Rectangular:
                    cornerMask = creator.CreateFilledMask(size, MaskType.Byte);
                    break;
                case CornerShape.Triangular:
                    cornerMask = creator.CreateTriangleMask(size, AdjacentPosition.TopLeft, MaskType.Byte);
                    break;
                case CornerShape.Circular:
                    cornerMask = creator.CreateCircularCornerMask(size, AdjacentPosition.TopLeft, MaskType.Byte);
                    MaskFilters filters = new MaskFilters();
                    filters.InverseMaskInPlace(cornerMask);
                    break;
                default:
                    throw new NotSupportedException("Unknown corner shape");
            }
            
            ImagePaster.PasteInto(mask, cornerMask, new PointF(mask.Descriptor.Width - size.Width, 0f));
            cornerMask.Dispose();
        }

        /// <summary>
        /// Left-side corners use an empty patch for Rectangular and a circular patch that is not
        /// inverted; this one is pasted at (0, H - h).
        /// </summary>
        private void AddBottomLeftCornerForLeftMask(RawImage mask)
        {
            var creator = new BinaryMaskCreator();

            var size = GetCornerSizeForLeftMask(mask, AdjacentPosition.BottomLeft);
            
            RawImage cornerMask = null;
            switch (AntiArtifactCornerShape)
            {
                case CornerShape.Rectangular:
                    cornerMask = creator.CreateEmptyMask(size, MaskType.Byte);
                    break;
                case CornerShape.Triangular:
                    cornerMask = creator.CreateTriangleMask(size, AdjacentPosition.TopLeft, MaskType.Byte);
                    break;
                case CornerShape.Circular:
                    cornerMask = creator.CreateCircularCornerMask(size, AdjacentPosition.BottomRight, MaskType.Byte);
                    break;
                default:
                    throw new NotSupportedException("Unknown corner shape");
            }

            ImagePaster.PasteInto(mask, cornerMask, new PointF(0, mask.Descriptor.Height - size.Height));
            cornerMask.Dispose();
        }

        /// <summary>
        /// Mirror of the bottom-left case at (0, 0), with the triangle built for BottomLeft and the
        /// circle for TopRight.
        /// </summary>
        private void AddTopLeftCornerForLeftMask(RawImage mask)
        {
            var creator = new BinaryMaskCreator();

            var size = GetCornerSizeForLeftMask(mask, AdjacentPosition.TopLeft);

            RawImage cornerMask = null;
            switch (AntiArtifactCornerShape)
            {
                case CornerShape.Rectangular:
                    cornerMask = creator.CreateEmptyMask(size, MaskType.Byte);
                    break;
                case CornerShape.Triangular:
                    cornerMask = creator.CreateTriangleMask(size, AdjacentPosition.BottomLeft, MaskType.Byte);
                    break;
                case CornerShape.Circular:
                    cornerMask = creator.CreateCircularCornerMask(size, AdjacentPosition.TopRight, MaskType.Byte);
                    break;
                default:
                    throw new NotSupportedException("Unknown corner shape");
            }

            ImagePaster.PasteInto(mask, cornerMask, new PointF(0, 0));
            cornerMask.Dispose();
        }

        /// <summary>
        /// Vertical half step with the values 255 and 0, at the full requested size.
        /// </summary>
        private RawImage CreateTopBaseMask(Size size)
        {
            BinaryMaskCreator creator = new BinaryMaskCreator();
            return creator.CreateHalfStepMask(size.Width, size.Height, MaskDirection.Vertical, 255, 0);
        }

        /// <summary>
        /// Uses the same per-corner test and fixed order as the left mask.
        /// </summary>
        private void AddAntiArtifactCornersToTopMask(AdjacentPosition[] antiArtifactCorners, RawImage mask)
        {
            if (antiArtifactCorners.Contains(AdjacentPosition.TopLeft))
            {
                AddTopLeftCornerToTopMask(mask);
            }
            if (antiArtifactCorners.Contains(AdjacentPosition.BottomLeft))
            {
                AddBottomLeftCornerToTopMask(mask);
            }

            if (antiArtifactCorners.Contains(AdjacentPosition.TopRight))
            {
                AddTopRightCornerToTopMask(mask);
            }
            if (antiArtifactCorners.Contains(AdjacentPosition.BottomRight))
            {
                AddBottomRightCornerToTopMask(mask);
            }
        }

        /// <summary>
        /// For a 120 x 75 mask and corner size 20: the width is min(20, 120 / 3) = 20, and the
        /// height is 75 / 2 = 37 for upper corners and 75 - 37 = 38 for lower ones, so together
        /// they cover all 75 rows. The width clamp keeps left and right patches in the same band
        /// from overlapping.
        /// </summary>
        private Size GetCornerSizeForTopMask(RawImage mask, AdjacentPosition corner)
        {
            int xValue = Math.Min(AntiArtifactCornerSize, mask.Descriptor.Width / 3);
            int yValue = mask.Descriptor.Height / 2;

            if (corner.IsDownwards())
            {
                yValue = mask.Descriptor.Height - yValue;
            }

            return new Size(xValue, yValue);
        }

        /// <summary>
        /// Lower corners of the top mask use filled and inverted circular patches, as the
        /// right-side corners of the left mask do; in the top-mask helpers an unknown shape throws
        /// NotImplementedException.
        /// </summary>
        private void AddBottomRightCornerToTopMask(RawImage mask)
        {
            var creator = new BinaryMaskCreator();

            var size = GetCornerSizeForTopMask(mask, AdjacentPosition.BottomRight);
            
            RawImage cornerMask = null;
            switch (AntiArtifactCornerShape)
            {
                case CornerShape.Rectangular:
                    cornerMask = creator.CreateFilledMask(size, MaskType.Byte);
                    break;
                case CornerShape.Triangular:
                    cornerMask = creator.CreateTriangleMask(size, AdjacentPosition.TopRight, MaskType.Byte);
                    break;
                case CornerShape.Circular:
                    cornerMask = creator.CreateCircularCornerMask(size, AdjacentPosition.TopRight, MaskType.Byte);
                    MaskFilters filters = new MaskFilters();
                    filters.InverseMaskInPlace(cornerMask);
                    break;
                default:
                    throw new NotImplementedException("Unknown corner shape");
            }

            ImagePaster.PasteInto(mask, cornerMask, new PointF(mask.Descriptor.Width - size.Width, mask.Descriptor.Height - size.Height));
            cornerMask.Dispose();
        }

        /// <summary>
        /// Upper corners use an empty patch or a circular patch that is not inverted; this one sits
        /// at (W - w, 0).
        /// </summary>
        private void AddTopRightCornerToTopMask(RawImage mask)
        {
            var creator = new BinaryMaskCreator();

            var size = GetCornerSizeForTopMask(mask, AdjacentPosition.TopRight);
            
            RawImage cornerMask = null;
            switch (AntiArtifactCornerShape)
            {
                case CornerShape.Rectangular:
                    cornerMask = creator.CreateEmptyMask(size, MaskType.Byte);
                    break;
                case CornerShape.Triangular:
                    cornerMask = creator.CreateTriangleMask(size, AdjacentPosition.TopLeft, MaskType.Byte);
                    break;
                case CornerShape.Circular:
                    cornerMask = creator.CreateCircularCornerMask(size, AdjacentPosition.BottomRight, MaskType.Byte);
                    break;
                default:
                    throw new NotImplementedException("Unknown corner shape");
            }

            ImagePaster.PasteInto(mask, cornerMask, new PointF(mask.Descriptor.Width - size.Width, 0f));
            cornerMask.Dispose();
        }

        /// <summary>
        /// Filled or inverted circular patch at (0, H - h), with the triangle and circle built for
        /// TopLeft.
        /// </summary>
        private void AddBottomLeftCornerToTopMask(RawImage mask)
        {
            var creator = new BinaryMaskCreator();

            var size = GetCornerSizeForTopMask(mask, AdjacentPosition.BottomLeft);

            RawImage cornerMask = null;
            switch (AntiArtifactCornerShape)
            {
                case CornerShape.Rectangular:
                    cornerMask = creator.CreateFilledMask(size, MaskType.Byte);
                    break;
                case CornerShape.Triangular:
                    cornerMask = creator.CreateTriangleMask(size, AdjacentPosition.TopLeft, MaskType.Byte);
                    break;
                case CornerShape.Circular:
                    cornerMask = creator.CreateCircularCornerMask(size, AdjacentPosition.TopLeft, MaskType.Byte);
                    MaskFilters filters = new MaskFilters();
                    filters.InverseMaskInPlace(cornerMask);
                    break;
                default:
                    throw new NotImplementedException("Unknown corner shape");
            }

            ImagePaster.PasteInto(mask, cornerMask, new PointF(0, mask.Descriptor.Height - size.Height));
            cornerMask.Dispose();
        }

        /// <summary>
        /// Empty or non-inverted circular patch at (0, 0), with the circle built for BottomLeft and
        /// the triangle for TopRight.
        /// </summary>
        private void AddTopLeftCornerToTopMask(RawImage mask)
        {
            var creator = new BinaryMaskCreator();

            var size = GetCornerSizeForTopMask(mask, AdjacentPosition.TopLeft);

            RawImage cornerMask = null;
            switch (AntiArtifactCornerShape)
            {
                case CornerShape.Rectangular:
                    cornerMask = creator.CreateEmptyMask(size, MaskType.Byte);
                    break;
                case CornerShape.Triangular:
                    cornerMask = creator.CreateTriangleMask(size, AdjacentPosition.TopRight, MaskType.Byte);
                    break;
                case CornerShape.Circular:
                    cornerMask = creator.CreateCircularCornerMask(size, AdjacentPosition.BottomLeft, MaskType.Byte);
                    break;
                default:
                    throw new NotImplementedException("Unknown corner shape");
            }

            ImagePaster.PasteInto(mask, cornerMask, new PointF(0, 0));
            cornerMask.Dispose();
        }

        /// <summary>
        /// The whole mask of the given size is the corner pattern, unlike the Add methods, which
        /// paste a smaller patch into a larger mask.
        /// </summary>
        private RawImage CreateActualCornerMask(AdjacentPosition corner, Size size)
        {
            RawImage mask = null;
            switch (AntiArtifactCornerShape)
            {
                case CornerShape.Triangular:
                    mask = CreateCornerMaskTriangular(size, corner);
                    break;
                case CornerShape.Circular:
                    mask = CreateCornerMaskCircular(size, corner);
                    break;
                case CornerShape.Rectangular:
                    mask = CreateCornerMaskRectangular(size, corner);
                    break;
                default:
                    throw new NotSupportedException("Unsupported corner shape");
            }
            return mask;
        }

        /// <summary>
        /// The circular pattern is inverted after creation, as the circular patches in the right
        /// and lower corners of the base masks are.
        /// </summary>
        private RawImage CreateCornerMaskCircular(Size size, AdjacentPosition corner)
        {
            BinaryMaskCreator creator = new BinaryMaskCreator();
            var mask = creator.CreateCircularCornerMask(size, corner, MaskType.Byte);
            MaskFilters filters = new MaskFilters();
            filters.InverseMaskInPlace(mask);
            return mask;
        }

        private RawImage CreateCornerMaskTriangular(Size size, AdjacentPosition corner)
        {
            BinaryMaskCreator creator = new BinaryMaskCreator();
            return creator.CreateTriangleMask(size, corner, MaskType.Byte);
        }

        /// <summary>
        /// Starts empty and whitens one quadrant; odd sizes are split so the four quadrants tile
        /// the mask, e.g. for 7 x 5 TopLeft is 3 x 2 at (0, 0) and BottomRight is 4 x 3 at (3, 2).
        /// For any other position, rect stays Rectangle.Empty.
        /// </summary>
        private RawImage CreateCornerMaskRectangular(Size size, AdjacentPosition corner)
        {
            BinaryMaskCreator creator = new BinaryMaskCreator();
            var mask = creator.CreateEmptyMask(size, MaskType.Byte);
            Rectangle rect = Rectangle.Empty;
            switch (corner)
            {
                case AdjacentPosition.TopLeft:
                    rect.Size = new Size(size.Width / 2, size.Height / 2);
                    rect.Location = new Point(0, 0);
                    break;
                case AdjacentPosition.BottomLeft:
                    rect.Size = new Size(size.Width / 2, size.Height - (size.Height / 2));
                    rect.Location = new Point(0, size.Height / 2);
                    break;
                case AdjacentPosition.TopRight:
                    rect.Size = new Size(size.Width - (size.Width / 2), size.Height / 2);
                    rect.Location = new Point(size.Width / 2, 0);
                    break;
                case AdjacentPosition.BottomRight:
                    rect.Size = new Size(size.Width - (size.Width / 2), size.Height - (size.Height / 2));
                    rect.Location = new Point(size.Width / 2, size.Height / 2);
                    break;
            }
            creator.SetToWhite(mask, rect);
            return mask;
        }

        /// <summary>
        /// Idempotent: OnDispose runs on the first call only, and the finalizer is suppressed
        /// afterwards.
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
        /// Releases ripl only when called from Dispose; the finalizer passes false, so no managed
        /// object is touched during finalization.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing && ripl != null)
            {
                ripl.Dispose();
                ripl = null;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called.
        /// </summary>
        ~ReducedArtifactMaskCreator()
        {
            OnDispose(false);
        }
    }
}
