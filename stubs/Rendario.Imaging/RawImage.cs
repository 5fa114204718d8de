// Stand-in for the maker's Rendario.Imaging.RawImage: an image held in unmanaged memory,
// described by its DescriptorData, with typed read and write accessors.
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Rendario.Imaging
{
    public class RawImage : IDisposable
    {
        public enum Encoding
        {
            UNSIGNED = 0,
            FLOATING = 1,
            RGB = 2,
            ARGB = 3,
            COMPLEX = 4
        }

        public enum Access { READONLY, WRITEONLY, READWRITE }

        public struct DescriptorData
        {
            public DescriptorData(int width, int height, Encoding encoding, int bits)
            {
                if (width <= 0 || height <= 0)
                {
                    throw new ArgumentException($"Invalid image size {width}x{height}");
                }
                Width = width;
                Height = height;
                Encoding = encoding;
                Bits = bits;
                StrideX = encoding switch
                {
                    Encoding.RGB => 3,
                    Encoding.ARGB => 4,
                    Encoding.COMPLEX => 8,
                    Encoding.FLOATING when bits == 32 => 4,
                    Encoding.UNSIGNED when bits == 1 || bits == 8 => 1,
                    Encoding.UNSIGNED when bits == 16 => 2,
                    _ => throw new NotSupportedException($"Unsupported image format {encoding}/{bits}")
                };
                StrideY = StrideX * width;
                Offset = 0;
            }

            public int Width { get; }
            public int Height { get; }
            public int Bits { get; }
            public Encoding Encoding { get; }
            public int StrideX { get; }
            public int StrideY { get; }
            public int Offset { get; }
            public Size Size => new Size(Width, Height);
        }

        private IntPtr data;

        public RawImage(int width, int height, Encoding encoding, int bits, Access access)
            : this(new DescriptorData(width, height, encoding, bits), access)
        {
        }

        public RawImage(DescriptorData descriptor, Access access)
        {
            Descriptor = descriptor;
            int length = descriptor.StrideY * descriptor.Height;
            data = Marshal.AllocHGlobal(length);
            unsafe { new Span<byte>(data.ToPointer(), length).Clear(); }
        }

        public DescriptorData Descriptor { get; }

        public Size Size => Descriptor.Size;

        public RawImage Clone() => Clone(Access.READWRITE);

        public RawImage Clone(Access access)
        {
            var copy = new RawImage(Descriptor, access);
            unsafe
            {
                int length = Descriptor.StrideY * Descriptor.Height;
                new Span<byte>(Pointer(0), length).CopyTo(new Span<byte>(copy.Pointer(0), length));
            }
            return copy;
        }

        public ReadAccessor<T> GetReadAccess<T>() where T : struct => new ReadAccessor<T>(this);

        public WriteAccessor<T> GetWriteAccess<T>() where T : struct => new WriteAccessor<T>(this);

        internal unsafe void* Pointer(int byteOffset)
        {
            if (data == IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(RawImage));
            }
            return (byte*)data.ToPointer() + byteOffset;
        }

        private int PixelOffset(int row, int column) => Descriptor.Offset + row * Descriptor.StrideY + column * Descriptor.StrideX;

        /// <summary>Pixel value as a number (the real part of complex pixels, the channel mean of colour pixels).</summary>
        internal unsafe double this[int row, int column]
        {
            get
            {
                byte* p = (byte*)Pointer(PixelOffset(row, column));
                switch (Descriptor.Encoding)
                {
                    case Encoding.FLOATING:
                    case Encoding.COMPLEX:
                        return *(float*)p;
                    case Encoding.RGB:
                        return (p[0] + p[1] + p[2]) / 3.0;
                    case Encoding.ARGB:
                        return (p[1] + p[2] + p[3]) / 3.0;
                    default:
                        return Descriptor.Bits == 16 ? *(ushort*)p : *p;
                }
            }
            set
            {
                byte* p = (byte*)Pointer(PixelOffset(row, column));
                switch (Descriptor.Encoding)
                {
                    case Encoding.FLOATING:
                        *(float*)p = (float)value;
                        break;
                    case Encoding.COMPLEX:
                        ((float*)p)[0] = (float)value;
                        ((float*)p)[1] = 0;
                        break;
                    case Encoding.RGB:
                    case Encoding.ARGB:
                        for (int i = 0; i < Descriptor.StrideX; i++) p[i] = (byte)Clamp(value, 255);
                        break;
                    default:
                        int max = Descriptor.Bits == 1 ? 1 : Descriptor.Bits == 16 ? ushort.MaxValue : byte.MaxValue;
                        if (Descriptor.Bits == 16) *(ushort*)p = (ushort)Clamp(value, max);
                        else *p = (byte)Clamp(value, max);
                        break;
                }
            }
        }

        private static double Clamp(double value, int max) => Clamp(System.Math.Round(value, MidpointRounding.AwayFromZero), 0.0, max);

        internal static T Clamp<T>(T value, T min, T max) where T : IComparable<T> => value.CompareTo(min) < 0 ? min : value.CompareTo(max) > 0 ? max : value;

        internal unsafe ref MathNet.Numerics.Complex32 ComplexAt(int row, int column)
        {
            return ref Unsafe.AsRef<MathNet.Numerics.Complex32>(Pointer(PixelOffset(row, column)));
        }

        public void Dispose()
        {
            if (data != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(data);
                data = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        ~RawImage()
        {
            Dispose();
        }

        public class ReadAccessor<T> : IDisposable where T : struct
        {
            protected readonly RawImage image;

            internal ReadAccessor(RawImage image)
            {
                this.image = image;
            }

            public unsafe IntPtr Ptr(int offset) => (IntPtr)image.Pointer(offset);

            public unsafe T this[int row, int column]
            {
                get { return Unsafe.Read<T>(image.Pointer(image.PixelOffset(row, column))); }
            }

            public void Dispose()
            {
            }
        }

        public class WriteAccessor<T> : IDisposable where T : struct
        {
            private readonly RawImage image;

            internal WriteAccessor(RawImage image)
            {
                this.image = image;
            }

            public unsafe IntPtr Ptr(int offset) => (IntPtr)image.Pointer(offset);

            public unsafe T this[int row, int column]
            {
                set { Unsafe.Write(image.Pointer(image.PixelOffset(row, column)), value); }
            }

            public void Dispose()
            {
            }
        }
    }
}
