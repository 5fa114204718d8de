// Stand-in for the maker's image processing library Rendario.Imaging.RIPL: the functions the stitching code calls,
// doing the pixel work on 1-, 8- and 16-bit unsigned, 32-bit float and complex images. FFTs are MathNet.Numerics'.
using System;
using System.Collections.Generic;
using System.Drawing;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace Rendario.Imaging
{
    public class RIPL : IDisposable
    {
        public enum BoundaryCondition { Zero }
        public enum FFT_Mode { Forward }
        public enum FFT_Window { None }
        public enum IFFT_Mode { Default }
        public enum Reformat_Layout { MIRRORX, MIRRORY, Row_WinReorient, Column_WinReorient }
        public enum RoundingMode { AUTO }

        public class Peak
        {
            public Peak(PointF position, double value)
            {
                Position = position;
                Value = value;
            }

            public PointF Position { get; }
            public double Value { get; }
        }

        public BasicFunctions Basic { get; } = new BasicFunctions();
        public ConversionFunctions Conversions { get; } = new ConversionFunctions();
        public FilterFunctions Filters { get; } = new FilterFunctions();
        public StatisticsFunctions Statistics { get; } = new StatisticsFunctions();
        public TransformFunctions Transforms { get; } = new TransformFunctions();
        public ComplexFunctions Complex { get; } = new ComplexFunctions();
        public GeometricFunctions Geometric { get; } = new GeometricFunctions();
        public RoundingMode Rounding { get; set; }

        public void Dispose()
        {
        }

        private static RawImage NewLike(RawImage image) => new RawImage(image.Descriptor, RawImage.Access.READWRITE);

        private static RawImage NewFloat(int width, int height) => new RawImage(width, height, RawImage.Encoding.FLOATING, 32, RawImage.Access.READWRITE);

        private static void ForEach(RawImage destination, Func<int, int, double> value)
        {
            for (int y = 0; y < destination.Descriptor.Height; y++)
                for (int x = 0; x < destination.Descriptor.Width; x++)
                    destination[y, x] = value(y, x);
        }

        private static void ThrowIfSizesDiffer(RawImage image1, RawImage image2)
        {
            if (image1.Descriptor.Size != image2.Descriptor.Size)
            {
                throw new ArgumentException($"Image sizes differ: {image1.Descriptor.Size} and {image2.Descriptor.Size}");
            }
        }

        private static double[,] ToArray(RawImage image)
        {
            var values = new double[image.Descriptor.Height, image.Descriptor.Width];
            for (int y = 0; y < values.GetLength(0); y++)
                for (int x = 0; x < values.GetLength(1); x++)
                    values[y, x] = image[y, x];
            return values;
        }

        public class BasicFunctions
        {
            public RawImage Abs(RawImage image) => Apply(image, v => System.Math.Abs(v));

            public void Add(RawImage image1, RawImage image2, RawImage destination) => Combine(image1, image2, destination, (a, b) => a + b);

            public void Multiply(RawImage image1, RawImage image2, RawImage destination) => Combine(image1, image2, destination, (a, b) => a * b);

            public RawImage Subtract(RawImage image1, RawImage image2)
            {
                RawImage result = NewLike(image1);
                Combine(image1, image2, result, (a, b) => a - b);
                return result;
            }

            public RawImage Subtract(RawImage image, double value) => Apply(image, v => v - value);

            public RawImage Divide(RawImage image, double value) => Apply(image, v => v / value);

            public void Divide(RawImage image, double value, RawImage destination) => Apply(image, destination, v => v / value);

            public RawImage ReverseSubtract(RawImage image, double value) => Apply(image, v => value - v);

            public void ReverseSubtract(RawImage image, double value, RawImage destination) => Apply(image, destination, v => value - v);

            public void SetTo(RawImage image, double value) => SetTo(image, value, new Rectangle(Point.Empty, image.Size));

            public void SetTo(RawImage image, double value, Rectangle area)
            {
                area.Intersect(new Rectangle(Point.Empty, image.Size));
                for (int y = area.Top; y < area.Bottom; y++)
                    for (int x = area.Left; x < area.Right; x++)
                        image[y, x] = value;
            }

            /// <summary>Pixels below <paramref name="lowThreshold"/> become <paramref name="lowValue"/>, those at or above <paramref name="highThreshold"/> become <paramref name="highValue"/>.</summary>
            public RawImage Threshold(RawImage image, double lowThreshold, double lowValue, double highThreshold, double highValue)
            {
                return Apply(image, v => v < lowThreshold ? lowValue : v >= highThreshold ? highValue : v);
            }

            /// <summary>The image placed in a larger area given in its own coordinates; the rest takes the boundary value.</summary>
            public RawImage Extend(RawImage image, Rectangle extendRectangle, BoundaryCondition boundaryCondition, float value)
            {
                var result = new RawImage(extendRectangle.Width, extendRectangle.Height, image.Descriptor.Encoding, image.Descriptor.Bits, RawImage.Access.READWRITE);
                ForEach(result, (y, x) =>
                {
                    int sy = y + extendRectangle.Y, sx = x + extendRectangle.X;
                    bool inside = sy >= 0 && sx >= 0 && sy < image.Descriptor.Height && sx < image.Descriptor.Width;
                    return inside ? image[sy, sx] : value;
                });
                return result;
            }

            private static RawImage Apply(RawImage image, Func<double, double> operation)
            {
                RawImage result = NewLike(image);
                Apply(image, result, operation);
                return result;
            }

            private static void Apply(RawImage image, RawImage destination, Func<double, double> operation)
            {
                ThrowIfSizesDiffer(image, destination);
                ForEach(destination, (y, x) => operation(image[y, x]));
            }

            private static void Combine(RawImage image1, RawImage image2, RawImage destination, Func<double, double, double> operation)
            {
                ThrowIfSizesDiffer(image1, image2);
                ThrowIfSizesDiffer(image1, destination);
                ForEach(destination, (y, x) => operation(image1[y, x], image2[y, x]));
            }
        }

        public class ConversionFunctions
        {
            /// <summary>A copy of the area; parts outside the image are zero.</summary>
            public RawImage Copy(RawImage image, Rectangle rectangle)
            {
                var result = new RawImage(rectangle.Width, rectangle.Height, image.Descriptor.Encoding, image.Descriptor.Bits, RawImage.Access.READWRITE);
                Paste(result, image, new Point(-rectangle.X, -rectangle.Y));
                return result;
            }

            public void Paste(RawImage destination, RawImage imageToPaste, Point position)
            {
                var area = new Rectangle(position, imageToPaste.Size);
                area.Intersect(new Rectangle(Point.Empty, destination.Size));
                bool complex = destination.Descriptor.Encoding == RawImage.Encoding.COMPLEX && imageToPaste.Descriptor.Encoding == RawImage.Encoding.COMPLEX;
                for (int y = area.Top; y < area.Bottom; y++)
                    for (int x = area.Left; x < area.Right; x++)
                    {
                        if (complex) destination.ComplexAt(y, x) = imageToPaste.ComplexAt(y - position.Y, x - position.X);
                        else destination[y, x] = imageToPaste[y - position.Y, x - position.X];
                    }
            }

            public RawImage Recode(RawImage image, int bits, RawImage.Encoding encoding)
            {
                return Recode(image, new RawImage.DescriptorData(image.Descriptor.Width, image.Descriptor.Height, encoding, bits));
            }

            /// <summary>The image in another format; the value ranges are mapped onto each other (0..255 of 8 bits is 0..1 as float, 0..65535 of 16 bits).</summary>
            public RawImage Recode(RawImage image, RawImage.DescriptorData format)
            {
                var result = new RawImage(new RawImage.DescriptorData(image.Descriptor.Width, image.Descriptor.Height, format.Encoding, format.Bits), RawImage.Access.READWRITE);
                double scale = ValueRange(result.Descriptor) / ValueRange(image.Descriptor);
                ForEach(result, (y, x) => image[y, x] * scale);
                return result;
            }

            private static double ValueRange(RawImage.DescriptorData descriptor) => descriptor.Encoding switch
            {
                RawImage.Encoding.FLOATING or RawImage.Encoding.COMPLEX => 1.0,
                RawImage.Encoding.UNSIGNED => (1 << descriptor.Bits) - 1,
                _ => byte.MaxValue
            };

            public RawImage Recode(RawImage image, Reformat_Layout layout)
            {
                bool transposed = layout == Reformat_Layout.Row_WinReorient || layout == Reformat_Layout.Column_WinReorient;
                var descriptor = image.Descriptor;
                var result = transposed
                    ? new RawImage(descriptor.Height, descriptor.Width, descriptor.Encoding, descriptor.Bits, RawImage.Access.READWRITE)
                    : NewLike(image);
                Recode(result, image, layout);
                return result;
            }

            /// <summary>Writes the source, mirrored or with rows and columns exchanged, into the destination.</summary>
            public void Recode(RawImage destination, RawImage source, Reformat_Layout layout)
            {
                int width = source.Descriptor.Width, height = source.Descriptor.Height;
                switch (layout)
                {
                    case Reformat_Layout.MIRRORX:
                        ThrowIfSizesDiffer(source, destination);
                        ForEach(destination, (y, x) => source[y, width - 1 - x]);
                        break;
                    case Reformat_Layout.MIRRORY:
                        ThrowIfSizesDiffer(source, destination);
                        ForEach(destination, (y, x) => source[height - 1 - y, x]);
                        break;
                    default:
                        if (destination.Descriptor.Width != height || destination.Descriptor.Height != width)
                        {
                            throw new ArgumentException("The destination must have the source's size with width and height exchanged");
                        }
                        ForEach(destination, (y, x) => source[x, y]);
                        break;
                }
            }
        }

        public class FilterFunctions
        {
            public RawImage Gauss(RawImage image, double sigma)
            {
                RawImage result = NewLike(image);
                Gauss(image, sigma, result);
                return result;
            }

            public void Gauss(RawImage image, double sigma, RawImage destination)
            {
                ThrowIfSizesDiffer(image, destination);
                double[,] smoothed = Smooth(ToArray(image), sigma);
                ForEach(destination, (y, x) => smoothed[y, x]);
            }

            /// <summary>Gradient magnitude of the Gauss-smoothed image, as a float image.</summary>
            public RawImage GaussDerivative(RawImage image, double sigma)
            {
                double[,] s = Smooth(ToArray(image), sigma);
                int h = s.GetLength(0), w = s.GetLength(1);
                RawImage result = NewFloat(w, h);
                ForEach(result, (y, x) =>
                {
                    double dx = (s[y, System.Math.Min(x + 1, w - 1)] - s[y, System.Math.Max(x - 1, 0)]) / 2;
                    double dy = (s[System.Math.Min(y + 1, h - 1), x] - s[System.Math.Max(y - 1, 0), x]) / 2;
                    return System.Math.Sqrt(dx * dx + dy * dy);
                });
                return result;
            }

            /// <summary>Convolution with the kernel centred on each pixel; borders repeat the edge pixels.</summary>
            public RawImage Convolve(RawImage image, double[,] kernel)
            {
                double[,] values = ToArray(image);
                int h = values.GetLength(0), w = values.GetLength(1);
                int kh = kernel.GetLength(0), kw = kernel.GetLength(1);
                RawImage result = NewLike(image);
                ForEach(result, (y, x) =>
                {
                    double sum = 0;
                    for (int j = 0; j < kh; j++)
                        for (int i = 0; i < kw; i++)
                            sum += kernel[j, i] * values[RawImage.Clamp(y + j - kh / 2, 0, h - 1), RawImage.Clamp(x + i - kw / 2, 0, w - 1)];
                    return sum;
                });
                return result;
            }

            private static double[,] Smooth(double[,] values, double sigma)
            {
                if (sigma <= 0)
                {
                    return values;
                }
                int radius = (int)System.Math.Ceiling(3 * sigma);
                var kernel = new double[2 * radius + 1];
                for (int i = -radius; i <= radius; i++) kernel[i + radius] = System.Math.Exp(-i * i / (2 * sigma * sigma));
                double total = 0;
                foreach (double k in kernel) total += k;
                for (int i = 0; i < kernel.Length; i++) kernel[i] /= total;

                int h = values.GetLength(0), w = values.GetLength(1);
                var rows = new double[h, w];
                var result = new double[h, w];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        for (int i = -radius; i <= radius; i++)
                            rows[y, x] += kernel[i + radius] * values[y, RawImage.Clamp(x + i, 0, w - 1)];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        for (int i = -radius; i <= radius; i++)
                            result[y, x] += kernel[i + radius] * rows[RawImage.Clamp(y + i, 0, h - 1), x];
                return result;
            }
        }

        public class StatisticsFunctions
        {
            public double Mean(RawImage image)
            {
                double sum = 0;
                foreach (double v in ToArray(image)) sum += v;
                return sum / (image.Descriptor.Width * image.Descriptor.Height);
            }

            public double Maximum(RawImage image)
            {
                Point p = MaximumPosition(image);
                return image[p.Y, p.X];
            }

            public Point MaximumPosition(RawImage image)
            {
                Point best = Point.Empty;
                for (int y = 0; y < image.Descriptor.Height; y++)
                    for (int x = 0; x < image.Descriptor.Width; x++)
                        if (image[y, x] > image[best.Y, best.X]) best = new Point(x, y);
                return best;
            }

            /// <summary>
            /// The highest local maxima, each the largest value within the radius, highest first, with their
            /// positions refined to sub-pixel accuracy by a parabola through the neighbouring values.
            /// </summary>
            public Peak[] FindPeaks(RawImage image, int numberOfPeaks, int radius)
            {
                double[,] v = ToArray(image);
                int h = v.GetLength(0), w = v.GetLength(1);
                radius = System.Math.Max(radius, 1);
                var peaks = new List<Peak>();
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        if (IsLocalMaximum(v, x, y, radius))
                        {
                            peaks.Add(new Peak(new PointF(x + Refine(v, x, y, 1, 0), y + Refine(v, x, y, 0, 1)), v[y, x]));
                        }
                    }
                peaks.Sort((a, b) => b.Value.CompareTo(a.Value));
                return peaks.GetRange(0, System.Math.Min(numberOfPeaks, peaks.Count)).ToArray();
            }

            private static bool IsLocalMaximum(double[,] v, int x, int y, int radius)
            {
                int h = v.GetLength(0), w = v.GetLength(1);
                for (int j = System.Math.Max(0, y - radius); j <= System.Math.Min(h - 1, y + radius); j++)
                    for (int i = System.Math.Max(0, x - radius); i <= System.Math.Min(w - 1, x + radius); i++)
                    {
                        bool earlier = j < y || (j == y && i < x);
                        if (v[j, i] > v[y, x] || (earlier && v[j, i] == v[y, x])) return false;
                    }
                return true;
            }

            private static float Refine(double[,] v, int x, int y, int dx, int dy)
            {
                int h = v.GetLength(0), w = v.GetLength(1);
                if (x - dx < 0 || y - dy < 0 || x + dx >= w || y + dy >= h) return 0;
                double before = v[y - dy, x - dx], at = v[y, x], after = v[y + dy, x + dx];
                double curvature = before - 2 * at + after;
                return curvature < 0 ? (float)(0.5 * (before - after) / curvature) : 0;
            }

            /// <summary>
            ///   How surely two images of one size show the same scene: the lower 95 % confidence bound (by Fisher's z)
            ///   of their correlation coefficient, near 1 for a perfect match over many pixels, 0 for too few pixels to tell.
            /// </summary>
            public double QualityOfMatch(RawImage image1, RawImage image2)
            {
                ThrowIfSizesDiffer(image1, image2);
                double[,] a = ToArray(image1), b = ToArray(image2);
                double meanA = 0, meanB = 0;
                int n = a.Length;
                foreach (double v in a) meanA += v / n;
                foreach (double v in b) meanB += v / n;
                double ab = 0, aa = 0, bb = 0;
                for (int y = 0; y < a.GetLength(0); y++)
                    for (int x = 0; x < a.GetLength(1); x++)
                    {
                        double da = a[y, x] - meanA, db = b[y, x] - meanB;
                        ab += da * db;
                        aa += da * da;
                        bb += db * db;
                    }
                if (aa == 0 || bb == 0 || n <= 3)
                {
                    return 0;
                }
                double r = RawImage.Clamp(ab / System.Math.Sqrt(aa * bb), -0.999999, 0.999999);
                return System.Math.Tanh(Trig.Atanh(r) - 1.96 / System.Math.Sqrt(n - 3));
            }
        }

        public class TransformFunctions
        {
            public RawImage FFT(RawImage image, FFT_Mode mode, FFT_Window window, double windowParameter)
            {
                int w = image.Descriptor.Width, h = image.Descriptor.Height;
                var samples = new Complex32[w * h];
                bool complex = image.Descriptor.Encoding == RawImage.Encoding.COMPLEX;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        samples[y * w + x] = complex ? image.ComplexAt(y, x) : new Complex32((float)image[y, x], 0);
                Transform2D(samples, w, h, false);
                return ToComplexImage(samples, w, h);
            }

            /// <summary>Inverse transform of a complex image; the result is its real part as a float image.</summary>
            public RawImage IFFT(RawImage image, IFFT_Mode mode)
            {
                int w = image.Descriptor.Width, h = image.Descriptor.Height;
                var samples = new Complex32[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        samples[y * w + x] = image.ComplexAt(y, x);
                Transform2D(samples, w, h, true);
                RawImage result = NewFloat(w, h);
                ForEach(result, (y, x) => samples[y * w + x].Real / (w * h));
                return result;
            }

            /// <summary>Unscaled 2D transform in place, as 1D transforms of the rows and then of the columns.</summary>
            private static void Transform2D(Complex32[] samples, int w, int h, bool inverse)
            {
                var row = new Complex32[w];
                for (int y = 0; y < h; y++)
                {
                    Array.Copy(samples, y * w, row, 0, w);
                    Transform(row, inverse);
                    Array.Copy(row, 0, samples, y * w, w);
                }
                var column = new Complex32[h];
                for (int x = 0; x < w; x++)
                {
                    for (int y = 0; y < h; y++) column[y] = samples[y * w + x];
                    Transform(column, inverse);
                    for (int y = 0; y < h; y++) samples[y * w + x] = column[y];
                }
            }

            private static void Transform(Complex32[] samples, bool inverse)
            {
                if (inverse) Fourier.Inverse(samples, FourierOptions.NoScaling);
                else Fourier.Forward(samples, FourierOptions.NoScaling);
            }

            private static RawImage ToComplexImage(Complex32[] samples, int w, int h)
            {
                var result = new RawImage(w, h, RawImage.Encoding.COMPLEX, 64, RawImage.Access.READWRITE);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        result.ComplexAt(y, x) = samples[y * w + x];
                return result;
            }
        }

        public class ComplexFunctions
        {
            /// <summary>The first image times the complex conjugate of the second, pixel by pixel (the spectrum of their cross-correlation).</summary>
            public RawImage MultiplyCC(RawImage image1, RawImage image2)
            {
                ThrowIfSizesDiffer(image1, image2);
                RawImage result = NewLike(image1);
                for (int y = 0; y < image1.Descriptor.Height; y++)
                    for (int x = 0; x < image1.Descriptor.Width; x++)
                        result.ComplexAt(y, x) = image1.ComplexAt(y, x) * image2.ComplexAt(y, x).Conjugate();
                return result;
            }
        }

        public class GeometricFunctions
        {
            /// <summary>The image resampled to the size, each target pixel the mean of the source pixels it covers.</summary>
            public RawImage Scale(RawImage image, Size size)
            {
                var result = new RawImage(size.Width, size.Height, image.Descriptor.Encoding, image.Descriptor.Bits, RawImage.Access.READWRITE);
                double fx = (double)image.Descriptor.Width / size.Width, fy = (double)image.Descriptor.Height / size.Height;
                ForEach(result, (y, x) =>
                {
                    int x0 = (int)(x * fx), y0 = (int)(y * fy);
                    int x1 = System.Math.Max(x0 + 1, (int)((x + 1) * fx)), y1 = System.Math.Max(y0 + 1, (int)((y + 1) * fy));
                    double sum = 0;
                    for (int j = y0; j < y1; j++)
                        for (int i = x0; i < x1; i++)
                            sum += image[j, i];
                    return sum / ((x1 - x0) * (y1 - y0));
                });
                return result;
            }
        }
    }
}
