// Stand-in for the maker's image analysis library Rendario.Imaging.RIA: a shift measurer that keeps the first image
// it is given as reference and measures later images against it by FFT phase correlation.
using System;
using System.Drawing;

namespace Rendario.Imaging
{
    public class RIA : IDisposable
    {
        public struct ShiftResult
        {
            /// <summary>Displacement that moves the measured image back onto the reference.</summary>
            public float dx;
            public float dy;
            /// <summary>Normalised correlation of the two images where they overlap at the measured shift.</summary>
            public double confidence;
        }

        public class ShiftMeasurer
        {
            private readonly RawImage.DescriptorData descriptor;
            private RawImage referenceSpectrum;
            private RawImage reference;

            internal ShiftMeasurer(RawImage.DescriptorData descriptor)
            {
                this.descriptor = descriptor;
            }

            public ShiftResult ComputeShift(RawImage image)
            {
                if (image.Descriptor.Size != descriptor.Size)
                {
                    throw new ArgumentException($"The image size {image.Descriptor.Size} differs from the measurer's {descriptor.Size}");
                }
                var ripl = new RIPL();
                RawImage spectrum = ripl.Transforms.FFT(ZeroMean(ripl, image), RIPL.FFT_Mode.Forward, RIPL.FFT_Window.None, 0);
                if (referenceSpectrum == null)
                {
                    referenceSpectrum = spectrum;
                    reference = image;
                    return new ShiftResult { confidence = 1.0 };
                }

                using RawImage product = ripl.Complex.MultiplyCC(referenceSpectrum, spectrum);
                for (int y = 0; y < descriptor.Height; y++)
                    for (int x = 0; x < descriptor.Width; x++)
                    {
                        ref var c = ref product.ComplexAt(y, x);
                        float magnitude = c.Magnitude;
                        c = magnitude > 0 ? c / magnitude : c;
                    }
                using RawImage correlation = ripl.Transforms.IFFT(product, RIPL.IFFT_Mode.Default);
                RIPL.Peak peak = ripl.Statistics.FindPeaks(correlation, 1, 1)[0];
                float dx = peak.Position.X > descriptor.Width / 2 ? peak.Position.X - descriptor.Width : peak.Position.X;
                float dy = peak.Position.Y > descriptor.Height / 2 ? peak.Position.Y - descriptor.Height : peak.Position.Y;
                spectrum.Dispose();
                return new ShiftResult { dx = dx, dy = dy, confidence = OverlapCorrelation(ripl, image, (int)System.Math.Round(dx), (int)System.Math.Round(dy)) };
            }

            private static RawImage ZeroMean(RIPL ripl, RawImage image)
            {
                using RawImage asFloat = ripl.Conversions.Recode(image, 32, RawImage.Encoding.FLOATING);
                return ripl.Basic.Subtract(asFloat, ripl.Statistics.Mean(asFloat));
            }

            private double OverlapCorrelation(RIPL ripl, RawImage image, int dx, int dy)
            {
                var overlap = new Rectangle(System.Math.Max(0, dx), System.Math.Max(0, dy), descriptor.Width - System.Math.Abs(dx), descriptor.Height - System.Math.Abs(dy));
                if (overlap.Width <= 0 || overlap.Height <= 0)
                {
                    return 0;
                }
                using RawImage part = ripl.Conversions.Copy(image, new Rectangle(overlap.X - dx, overlap.Y - dy, overlap.Width, overlap.Height));
                using RawImage referencePart = ripl.Conversions.Copy(reference, overlap);
                return System.Math.Max(0, ripl.Statistics.QualityOfMatch(part, referencePart));
            }
        }

        public ShiftMeasurer CreateShiftMeasurer(RawImage.DescriptorData descriptor, bool flag1, bool flag2)
        {
            return new ShiftMeasurer(descriptor);
        }

        public void Dispose()
        {
        }
    }
}
