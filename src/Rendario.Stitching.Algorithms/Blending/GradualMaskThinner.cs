/*
 * Softens a mask's edge in three steps. Thin first shrinks the mask with a binary thinner by half
 * of ThinningAreaSize, then Gaussian-blurs the shrunk copy in place. Finally, depending on
 * ConstrainBlurringMode, it forces pixels back to the original's black values, the thinned white
 * values, or both. The binaryThinner field holds the thinning mode, size and minimum size that
 * every step shares. AssureWhiteAgain changes its ThinningSize, and DoBinaryThinning sets it again
 * at the start of each Thin call. Only byte, float and Int16 masks are accepted.
 */
using System;
using Rendario.Imaging;


namespace Rendario.Stitching.Algorithms.Blending
{
    public class GradualMaskThinner : IDisposable
    {
        /// <summary>
        /// Number of sigmas that GetSigma fits into ThinningAreaSize when AutoSigma is on.
        /// </summary>
        const int AutoSigmasInTransitionArea = 6;
        public bool AutoSigma { get; set; }
        public int Sigma { get; set; }

        public int ThinningAreaSize { get; set; }

        /// <summary>
        /// Stored on binaryThinner, so it takes effect in both thinning passes, the one in Thin and
        /// the one in AssureWhiteAgain.
        /// </summary>
        public int MinimumSizeWhenThinned
        {
            get { return binaryThinner.MinimumSizeWhenThinned; }
            set { binaryThinner.MinimumSizeWhenThinned = value; }
        }

        public MaskThinningMode ThinningMode
        {
            get { return binaryThinner.ThinningMode; }
            set { binaryThinner.ThinningMode = value; }
        }

        public ConstrainingModeType ConstrainBlurringMode { get; set; }

        /// <summary>
        /// None leaves the blurred result as it is. ProtectBlack zeroes again the pixels that are
        /// black in the original. ProtectWhite copies back the original thinned by the full area
        /// size. ProtectBoth does the white step and then the black step.
        /// </summary>
        public enum ConstrainingModeType { None, ProtectWhite, ProtectBlack, ProtectBoth };
        BinaryMaskThinner binaryThinner = new BinaryMaskThinner();
        MaskFilters maskFilters = new MaskFilters();

        /// <summary>
        /// Defaults: automatic sigma, no constraining, fixed-size thinning over a 20-pixel area,
        /// and a minimum thinned size of 1.
        /// </summary>
        public GradualMaskThinner()
        {
            AutoSigma = true;
            ConstrainBlurringMode = ConstrainingModeType.None;
            ThinningMode = MaskThinningMode.FixedSize;
            ThinningAreaSize = 20;
            MinimumSizeWhenThinned = 1;
        }

        public RawImage Thin(RawImage maskToGaussianThin)
        {
            ThrowIfUnsupportedImageFormat(maskToGaussianThin);

            var contracted = DoBinaryThinning(maskToGaussianThin);

            // The blur must run before the constraining step, because constraining puts back the
            // original values that the blur smeared.
            DoGaussianBlur(contracted);

            // The caller's original mask is passed, not the thinned one, so the constraints are
            // measured against the input.
            ConstrainBlurringToTransitionArea(maskToGaussianThin, ref contracted);

            return contracted;
        }

        private void ThrowIfUnsupportedImageFormat(RawImage image)
        {
            image.ThrowIfNot(MaskType.Byte, MaskType.Float, MaskType.Int16);
        }

        private void ConstrainBlurringToTransitionArea(RawImage originalMask, ref RawImage gaussianThinned)
        {
            // The modes are distinct enum values, so at most one branch runs; None matches none of
            // them.
            if (ConstrainBlurringMode == ConstrainingModeType.ProtectBlack)
                AssureBlackAgain(originalMask, ref gaussianThinned);

            if (ConstrainBlurringMode == ConstrainingModeType.ProtectWhite)
                AssureWhiteAgain(originalMask, ref gaussianThinned);

            if (ConstrainBlurringMode == ConstrainingModeType.ProtectBoth)
                ConstrainToThinningArea(originalMask, ref gaussianThinned);

        }

        private int GetSigma()
        {
            if (AutoSigma)
            {
                // Integer division: a ThinningAreaSize of 20 gives 20 / 6 = 3. Sizes below 6 give
                // 0, which is raised to 1 so the blur never gets a zero sigma.
                int sigma = ThinningAreaSize / AutoSigmasInTransitionArea;
                if (sigma == 0)
                    sigma = 1;
                return sigma;
            }
            else
                return Sigma;
        }


        private RawImage DoBinaryThinning(RawImage maskToContract)
        {
            binaryThinner.ThinningMode = ThinningMode;
            // Half the area size, truncated: 20 gives 10, and 21 also gives 10. It is set on every
            // call because AssureWhiteAgain leaves the full size behind.
            binaryThinner.ThinningSize = ThinningAreaSize / 2;
            binaryThinner.MinimumSizeWhenThinned = MinimumSizeWhenThinned;
            return binaryThinner.Thin(maskToContract);
        }

        private void DoGaussianBlur(RawImage maskImage)
        {
            int sigma = GetSigma();
            using (var ripl = new Rendario.Imaging.RIPL())
            {
                // Source and destination are the same image, so the blur overwrites the thinned
                // mask.
                ripl.Filters.Gauss(maskImage, sigma, maskImage);
            }
        }


        /// <summary>
        /// Multiplies the blurred mask by the original, so every pixel that is zero in the original
        /// becomes zero again. A float original is multiplied directly, so its partial values also
        /// scale the result. Byte and Int16 originals are first turned into a binary copy, which is
        /// disposed after use.
        /// </summary>
        private void AssureBlackAgain(RawImage originalMask, ref RawImage gaussianThinned)
        {
            using (var ripl = new Rendario.Imaging.RIPL())
            {
                if (originalMask.IsFloatType())
                    ripl.Basic.Multiply(gaussianThinned, originalMask, gaussianThinned);

                if (originalMask.IsByteType())
                {
                    var binaryMask = MaskConversion.ByteMaskToBinary(originalMask);
                    ripl.Basic.Multiply(gaussianThinned, binaryMask, gaussianThinned);
                    binaryMask.Dispose();
                }

                if (originalMask.IsInt16Type())
                {
                    var binaryMask = MaskConversion.Int16MaskToBinary(originalMask);
                    ripl.Basic.Multiply(gaussianThinned, binaryMask, gaussianThinned);
                    binaryMask.Dispose();
                }
            }
        }
        /// <summary>
        /// Thins the original by the full ThinningAreaSize, twice the size used in Thin, using the
        /// current thinning mode. It then multiplies the blurred mask by the inverse of that
        /// thinned copy and adds the copy back. The effect is that the thinned white area of the
        /// original replaces the blurred values there. For byte and Int16 masks the inverse is
        /// converted to binary before the multiply.
        /// </summary>
        private void AssureWhiteAgain(RawImage originalMask, ref RawImage gaussianThinned)
        {
            // A local instance, disposed when this method ends; the field of the same name is not
            // used here.
            using var maskFilters = new Rendario.Stitching.Algorithms.Blending.MaskFilters();

            binaryThinner.ThinningSize = this.ThinningAreaSize;
            var thickenedOriginalMaskBinary = binaryThinner.Thin(originalMask);
            var attachMask = maskFilters.InverseMask(thickenedOriginalMaskBinary);

            if (originalMask.IsByteType())
                MaskConversion.ByteMaskToBinaryInPlace(attachMask);

            if (originalMask.IsInt16Type())
                MaskConversion.Int16MaskToBinaryInPlace(attachMask);


            using (var ripl = new Rendario.Imaging.RIPL())
            {
                ripl.Basic.Multiply(gaussianThinned, attachMask, gaussianThinned);
                attachMask.Dispose();

                ripl.Basic.Add(gaussianThinned, thickenedOriginalMaskBinary, gaussianThinned);
                thickenedOriginalMaskBinary.Dispose();
            }
        }
        private void ConstrainToThinningArea(RawImage originalMask, ref RawImage gaussianThinned)
        {
            // White first, then black: the black step's multiply runs last, so pixels that are
            // black in the original end at zero even after the white step has added the thinned
            // copy back.
            AssureWhiteAgain(originalMask, ref gaussianThinned);
            AssureBlackAgain(originalMask, ref gaussianThinned);
        }

        #region IDisposable Support
        /// <summary>
        /// Guards Dispose so that OnDispose(true) runs at most once.
        /// </summary>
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
        /// <summary>
        /// Releases only the maskFilters field; the finalizer path passes false and releases
        /// nothing.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                maskFilters.Dispose();
                maskFilters = null;
            }
        }

        ~GradualMaskThinner()
        {
            OnDispose(false);
        }
        #endregion
    }
}
