/*
 * Measures how far an image is shifted against a stored reference using a RIA shift measurer,
 * converting RGB and ARGB images to 16-bit unsigned grayscale first. The measurer is built lazily
 * from the reference on the first GetImageShift. Setting ReferenceImage or calling Reset discards
 * it, so the next call rebuilds it. The RIA and RIPL helpers are also created on first use and
 * released by Reset or Dispose.
 */
using Rendario.Imaging;
using System.Drawing;
using Rendario.Stitching.Types;
using System;

namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    public class RiaShiftDetector : IImageShiftDetector, IDisposable
    {


        /// <summary>
        /// Default constructor
        /// </summary>
        public RiaShiftDetector()
            : this(null)
        { }

        /// <summary>
        /// Minimum constructor
        /// </summary>
        /// <param name="referenceImage">Reference image</param>
        public RiaShiftDetector(RawImage referenceImage)
        {
            this.referenceImage = referenceImage;
        }

        RIA ria;
        RawImage referenceImage;
        RIA.ShiftMeasurer shiftMeasurer;
        RIPL ripl;

        public bool EnableSubPixelAccuracy { get; set; }

        public RawImage ReferenceImage
        {
            get
            {
                return referenceImage;
            }
            set
            {
                referenceImage = value;
                // Dropping the measurer makes PrepareMeasurer rebuild it from the new reference on
                // the next GetImageShift.
                shiftMeasurer = null;
            }
        }

        RIA Ria 
        {
            get
            {
                if (ria == null)
                {
                    ria = new RIA();
                }

                return ria;
            }
        }

        /// <summary>
        /// PointF will be based on found shift coordinates
        /// </summary>
        public PointF GetImageShift(RawImage shiftedImage, out double confidenceScore)
        {
            // Checked before PrepareMeasurer, which needs the reference to build the measurer.
            if (referenceImage == null)
            {
                throw new System.InvalidOperationException("No reference image has been set.");
            }

            PrepareMeasurer();
            RawImage grayscale = ToGrayscale(shiftedImage);
            RIA.ShiftResult result = shiftMeasurer.ComputeShift(grayscale);

            confidenceScore = result.confidence;
         
            // The measured offsets are negated, e.g. dx = 3.6, dy = -1.2 becomes (-3.6, 1.2);
            // without sub-pixel accuracy this rounds to (-4, 1), and since Math.Round rounds
            // halves to even, 2.5 becomes 2.
            PointF shift = new PointF(-result.dx, -result.dy);
            if (!EnableSubPixelAccuracy)
            {
                shift.X = (int)System.Math.Round(shift.X);
                shift.Y = (int)System.Math.Round(shift.Y);
            }
            return shift;
        }

        public void Reset()
        {
            // The helpers are disposed and nulled so the lazy properties recreate them; the
            // detector stays usable after Reset once a new reference is set.
            ripl?.Dispose();
            ripl = null;
            ria?.Dispose();
            ria = null;
            referenceImage = null;
            shiftMeasurer = null;
        }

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

        void PrepareMeasurer()
        {
            if (shiftMeasurer == null)
            {
                RawImage grayscale = ToGrayscale(referenceImage);
                // The reference goes through ComputeShift once and that result is discarded; only
                // the later call on the shifted image is reported.
                shiftMeasurer = Ria.CreateShiftMeasurer(grayscale.Descriptor, false, false);
                shiftMeasurer.ComputeShift(grayscale);
            }
        }

        RawImage ToGrayscale(RawImage image)
        {
            RawImage converted = image;
            // Only RGB and ARGB are recoded; any other encoding is returned as the same instance.
            switch (image.Descriptor.Encoding)
            {
                case RawImage.Encoding.RGB:
                case RawImage.Encoding.ARGB:
                    converted = Ripl.Conversions.Recode(image, 16, RawImage.Encoding.UNSIGNED);
                    break;
            }
            return converted;
        }

        /*
         * freeing unmanaged resources, containing C#-only code, containing finalizers, subclassable!!!!!
         * */
        #region IDisposable Members
        // http://msdn.microsoft.com/en-us/library/b1yfkh5e.aspx
        // Pattern based on 2.
        bool disposed = false;
        public void Dispose()
        {
            // The flag turns repeated Dispose calls into no-ops.
            if (disposed == false)
            {
                OnDispose(true);
                disposed = true;

                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            // RIPL and RIA are released only on the Dispose path; the finalizer passes false and
            // releases nothing here.
            if (disposing)
            {
                if (ripl != null)
                {
                    ripl.Dispose();
                    ripl = null;
                }

                if (ria != null)
                {
                    ria.Dispose();
                    ria = null;
                }
            }
        }

        ~RiaShiftDetector()
        {
            OnDispose(false);
        }
        #endregion
    }
}
