/*
 * Builds gradient masks whose values rise linearly from a low to a high value along the width or
 * the height. The typed overload picks the end values from the mask type: 0 to 255 for byte and
 * binary masks, 0 to 1 for float masks. For binary masks it recodes a byte ramp to one bit. The
 * value overloads allocate the image and fill it one full column or row at a time through RIPL,
 * which is created on first use and released by Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Rendario.Imaging;


namespace Rendario.Stitching.Algorithms.Blending
{
    public class LinearMaskCreator : IDisposable
    {
        private RIPL ripl;
        private RIPL Ripl
        {
            get
            {
                if (ripl == null)
                    ripl = new Imaging.RIPL();

                return ripl;
            }
        }

        /// <summary>
        /// Throws NotSupportedException for any type other than Binary, Byte and Float.
        /// </summary>
        public RawImage CreateLinearMask(int imageWidth, int imageHeight, MaskDirection direction,
            MaskType maskImageType)
        {
            RawImage mask;

            switch (maskImageType)
            {
                case MaskType.Binary:
                    {
                        var byteMask = CreateLinearMask(imageWidth, imageHeight, direction, byte.MinValue, byte.MaxValue);
                        // The intermediate byte ramp is disposed once the one-bit copy exists.
                        mask = Ripl.Conversions.Recode(byteMask, 1, RawImage.Encoding.UNSIGNED);
                        byteMask.Dispose();
                        break;
                    }
                case MaskType.Byte:
                    mask = CreateLinearMask(imageWidth, imageHeight, direction, byte.MinValue, byte.MaxValue);
                    break;

                case MaskType.Float:
                    mask = CreateLinearMask(imageWidth, imageHeight, direction, 0f, 1f);
                    break;

                default:
                    throw new NotSupportedException("Unsupported image format for mask operation "
                        + maskImageType);
            }

            return mask;
        }
        public RawImage CreateLinearMask(int imageWidth, int imageHeight, MaskDirection direction,
            float lowValue, float highValue)
        {
            // Always a 32-bit float image, whatever range is asked for.
            var mask = new RawImage(imageWidth, imageHeight, RawImage.Encoding.FLOATING, 32, RawImage.Access.READWRITE);
            switch (direction)
            {
                case MaskDirection.Horizontal:
                    {
                        // The step per column puts lowValue in the first column and highValue in
                        // the last. Width 5 from 0 to 1 gives a step of 0.25 and values 0, 0.25,
                        // 0.5, 0.75, 1. A width of 1 divides by 1 instead of 0, so the single
                        // column gets lowValue.
                        double delta = 1d * (highValue - lowValue) / Math.Max(imageWidth - 1, 1);
                        for (int x = 0; x < imageWidth; x++)
                        {
                            float description = lowValue + (float)(delta * x);
                            Ripl.Basic.SetTo(mask, description, new Rectangle(x, 0, 1, imageHeight));
                        }
                        break;
                    }
                case MaskDirection.Vertical:
                    {
                        // The same ramp down the rows; a height of 1 likewise yields only
                        // lowValue.
                        double delta = 1d * (highValue - lowValue) / Math.Max(imageHeight - 1, 1);
                        for (int y = 0; y < imageHeight; y++)
                        {
                            float description = lowValue + (float)(delta * y);
                            Ripl.Basic.SetTo(mask, description, new Rectangle(0, y, imageWidth, 1));
                        }
                        break;
                    }
                default:
                    throw new NotSupportedException("Unsupported mask direction");
            }
            return mask;
        }
        public RawImage CreateLinearMask(int imageWidth, int imageHeight, MaskDirection direction,
            byte lowValue, byte highValue)
        {
            // Always an 8-bit unsigned image.
            var mask = new RawImage(imageWidth, imageHeight, RawImage.Encoding.UNSIGNED, 8, RawImage.Access.READWRITE);
            switch (direction)
            {
                case MaskDirection.Horizontal:
                    {
                        // Computed in double, so fractional steps are not lost from column to
                        // column.
                        double delta = 1d * (highValue - lowValue) / Math.Max(imageWidth - 1, 1);
                        for (int x = 0; x < imageWidth; x++)
                        {
                            // The cast truncates toward zero. Width 3 from 0 to 255 gives a step
                            // of 127.5 and columns 0, 127, 255; the last column still reaches
                            // highValue exactly.
                            byte description = (byte)(lowValue + delta * x);
                            Ripl.Basic.SetTo(mask, description, new Rectangle(x, 0, 1, imageHeight));
                        }
                        break;
                    }
                case MaskDirection.Vertical:
                    {
                        double delta = 1d * (highValue - lowValue) / Math.Max(imageHeight - 1, 1);
                        for (int y = 0; y < imageHeight; y++)
                        {
                            byte description = (byte)(lowValue + delta * y);
                            Ripl.Basic.SetTo(mask, description, new Rectangle(0, y, imageWidth, 1));
                        }
                        break;
                    }
                default:
                    throw new NotSupportedException("Unsupported mask direction");
            }
            return mask;
        }

        #region IDisposable Support
        bool disposed = false;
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
        /// Releases only the lazily created RIPL; the finalizer path releases nothing.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (ripl != null)
                {
                    ripl.Dispose();
                    ripl = null;
                }
            }
        }

        ~LinearMaskCreator()
        {
            OnDispose(false);
        }
        #endregion
    }
}
