/*
 * Builds an image pyramid whose level 0 is the given image itself. Each further level divides the
 * previous size by Scaler using integer division, then crops the previous level from the top-left
 * to an exact multiple of that size and scales it down. Building stops at the level limit or when
 * either dimension falls below MinimalDimensionForTopLevel. Disposal frees every level except
 * level 0, which the caller still holds.
 */
using Rendario.Imaging;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    public class ScaleSpace : IDisposable
    {
        #region Fields

        private RawImage[] pyramid;
        private bool disposed;

        #endregion

        #region Properties

        /// <summary>
        /// Always at least 1, because the base image is added before any reduction.
        /// </summary>
        public int NumberOfLevels
        {
            get
            {
                return pyramid.Length;
            }
        }
        
        public int TopLevel
        {
            get
            {
                return NumberOfLevels - 1;
            }
        }

        public int Scaler { get; private set; }

        public int MinimalDimensionForTopLevel { get; set; }

        public RawImage BaseImage
        {
            get
            {
                return pyramid[0];
            }
        }

        public RawImage[] Pyramid
        {
            get
            {
                return pyramid;
            }
        }

        #endregion

        #region Create and init

        /// <summary>
        /// A minimum of 1 lets reduction go on until a dimension would become 0.
        /// </summary>
        public ScaleSpace(RawImage image, int scaler)
            : this(image, scaler, 1)
        {           
        }

        /// <summary>
        /// int.MaxValue as the level cap leaves the size check as the only stopping rule.
        /// </summary>
        public ScaleSpace(RawImage image, int scaler, int minimumDimensionForTopLevel)
            : this(image, scaler, minimumDimensionForTopLevel, int.MaxValue)
        {            
        }        

        public ScaleSpace(RawImage image, int scaler, int minimumDimensionForTopLevel, int numPyramidLevels)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }

            Scaler = scaler;
            MinimalDimensionForTopLevel = minimumDimensionForTopLevel;
            CreatePyramid(image, numPyramidLevels);
        }

        private Rendario.Imaging.RIPL Ripl { get; set; }

        #endregion

        #region Create Pyramid

        private void CreatePyramid(RawImage image, int maxLevels)
        {
            var levels = new List<RawImage>();
            levels.Add(image);
            // Ripl is assigned here and used by GetScaledDownImage and CropIfNeeded, so those
            // helpers are only called inside this block.
            using (Ripl = new Rendario.Imaging.RIPL())
            {
                var previousLevel = image;
                var previousSize = image.Descriptor.Size;
                for (var i = 1; i < maxLevels; i++)
                {
                    // Example with Scaler 2 and a minimum of 100 on a 1000x750 image: 500x375,
                    // then 250x187, then 125x93, which fails the check, so there are three levels
                    // and TopLevel is 2.
                    previousSize = GetScaledDownSize(previousSize);
                    if (IsSizeTooSmall(previousSize))
                    {
                        break;
                    }

                    previousLevel = GetScaledDownImage(previousLevel, previousSize);
                    levels.Add(previousLevel);
                }
            }

            this.pyramid = levels.ToArray();

        }

        private Size GetScaledDownSize(Size fullSize)
        {
            return new Size(fullSize.Width / Scaler, fullSize.Height / Scaler);
        }

        private RawImage GetScaledDownImage(RawImage original, Size scaledDownSize)
        {
            var croppedIfNeeded = original;
            var firstScaleWasCrop = CropIfNeeded(ref croppedIfNeeded, scaledDownSize);
            var scaledDown = Ripl.Geometric.Scale(croppedIfNeeded, scaledDownSize);
            
            // Only the temporary crop is disposed; the uncropped input level stays in the pyramid.
            if (firstScaleWasCrop)
                croppedIfNeeded.Dispose();
            
            return scaledDown;
        }

        /// <summary>
        /// Replaces the image through ref with a top-left crop when the previous level is not an
        /// exact multiple. For example, reducing 500x375 to 250x187 gives a crop size of 500x374,
        /// so the last row is dropped.
        /// </summary>
        private bool CropIfNeeded(ref RawImage image, Size reducedSize)
        {
            var cropSize = new Size(Scaler * reducedSize.Width, Scaler * reducedSize.Height);
            var cropNeeded = (cropSize.Width < image.Descriptor.Width || cropSize.Height < image.Descriptor.Height);
            if (cropNeeded)
            {
                var start = new Point(0, 0);                
                image = Ripl.Conversions.Copy(image, new Rectangle(start, cropSize));
            }

            return cropNeeded;
        }

        private bool IsSizeTooSmall(Size reducedSize)
        {
            if (reducedSize.Width < this.MinimalDimensionForTopLevel || reducedSize.Height < this.MinimalDimensionForTopLevel)
            {
                return true;
            }

            return false;
        }

        #endregion

        #region Dispose

        ~ScaleSpace()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path passes false and leaves the pyramid images alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing && this.pyramid != null)
                {
                    ClearPyramid();
                }
            }

            this.disposed = true;
        }

        private void ClearPyramid()
        {
            // The loop stops at index 1, so the caller-supplied base image is never disposed here.
            for (var i = this.pyramid.Length - 1; i > 0; i--)
            {
                this.pyramid[i].Dispose();
                this.pyramid[i] = null;
            }
        }

        #endregion
    }
}
