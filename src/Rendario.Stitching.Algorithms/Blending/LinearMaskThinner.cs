/*
 * Makes a mask edge fall off linearly. Thin shrinks the mask with a fixed-size binary thinner by
 * half of ThinningSize, then averages it with a square box filter ThinningSize + 1 pixels wide.
 * Averaging a hard edge with a box turns it into a straight ramp as wide as the window. The RIPL
 * instance is kept for the object's lifetime and released by Dispose.
 */
using Rendario.Imaging;
using System;

namespace Rendario.Stitching.Algorithms.Blending
{
    public class LinearMaskThinner : IDisposable
    {
        public int ThinningSize { get; set; }

        RIPL ripl = new Imaging.RIPL(); 
        public LinearMaskThinner()
        {
            ThinningSize = 20;
        }

        public RawImage Thin(RawImage mask)
        {
            // Halving truncates: a ThinningSize of 21 also shrinks the mask by 10, while the
            // window grows to 22.
            var binaryThinner = new BinaryMaskThinner()
            {
                ThinningSize = this.ThinningSize / 2,
                ThinningMode = MaskThinningMode.FixedSize
            };

            var binaryContracted = binaryThinner.Thin(mask);

            // Example: a ThinningSize of 20 gives a 21x21 window with each weight 1/441. The
            // weights sum to 1, so flat areas keep their value.
            var windowWidth = ThinningSize + 1;
            var windowHeight = ThinningSize + 1;

            var kernel = new double[windowHeight, windowWidth];
            var kernelValue = 1d / (windowWidth * windowHeight);
            for(int x = 0;x < windowWidth;x++)
            {
                for(int y = 0;y < windowHeight;y++)
                {
                    kernel[y, x] = kernelValue;
                }
            }
            var contracted = ripl.Filters.Convolve(binaryContracted, kernel);
            // Convolve's result is returned; only the thinned intermediate is disposed.
            binaryContracted.Dispose();

            return contracted;
        }

        #region IDisposable Support
        private bool disposed = false;

        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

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

        ~LinearMaskThinner()
        {
            OnDispose(false);
        }
        #endregion

    }
}
