/*
 * Copies whole rows or columns between a RawImage and managed arrays, for images whose mask type
 * is Byte, Float or Int16. The private constructor is reached only through the three static
 * factories. It checks the read/write flags, records the format, caches the descriptor geometry
 * and then opens the read and/or write accessor, so every later call works from the cached width,
 * height, offset and strideY. Each public line method switches on the cached format and calls a
 * typed copy helper, whose array is cast back to T[]. Int16 data is exposed as ushort by
 * reinterpreting bits, because Marshal.Copy has a short overload but none for ushort.
 */
using System;
using System.Collections.Generic;
using Rendario.Imaging;
using static Rendario.Imaging.RawImage;
using System.Runtime.InteropServices;

namespace Rendario.Stitching.Algorithms.Blending
{
    /// <summary>
    /// T must match the element type of the image format (byte, float, or ushort for Int16);
    /// otherwise the as casts in the line methods produce null.
    /// </summary>
    public class RawImageLineAccessor<T> : IDisposable, IMaskImageLineAccess<T> where T:struct
    {
        #region static construction

        /// <summary>
        /// Opens only the read accessor, so the Set methods cannot be used on the result.
        /// </summary>
        public static RawImageLineAccessor<T> GetReadAccess(RawImage image)
        {
            return new RawImageLineAccessor<T>(image, true, false);
        }

        /// <summary>
        /// Opens only the write accessor; the Get methods need the read accessor, which stays null
        /// here.
        /// </summary>
        public static RawImageLineAccessor<T> GetWriteAccess(RawImage image)
        {
            return new RawImageLineAccessor<T>(image, false, true);
        }

        /// <summary>
        /// Opens both accessors, for callers that read a line, change it and write it back.
        /// </summary>
        public static RawImageLineAccessor<T> GetReadWriteAccess(RawImage image)
        {
            return new RawImageLineAccessor<T>(image, true, true);
        }
        #endregion

        /// <summary>
        /// Set only when read access was requested; the vertical copy helpers cast it to the
        /// concrete element type.
        /// </summary>
        private ReadAccessor<T> readAccessor;

        private WriteAccessor<T> writeAccessor;

        /// <summary>
        /// Cached format that every line method switches on; it does not change for the life of the
        /// instance.
        /// </summary>
        private MaskType imageType;

        private int width;
        private int height;
        private int offset;
        /// <summary>
        /// Distance between the starts of consecutive rows; the byte column helpers add it to a
        /// byte pointer, so for byte images it counts bytes.
        /// </summary>
        private int strideY;

        /// <summary>
        /// Validation runs first, so an invalid request opens no accessor; format and geometry are
        /// cached before the accessors are opened.
        /// </summary>
        private RawImageLineAccessor(RawImage image, bool forRead, bool forWrite)
        {            
            ThrowIfParamsInvalid(image, forRead, forWrite);
            DetermineFormat(image);
            CachePropertiesLocally(image);
            GetPixelAccess(image, forRead, forWrite);
        }

        /// <summary>
        /// Rejects a request with neither read nor write access, then limits the image to the three
        /// formats the switch statements handle.
        /// </summary>
        private static void ThrowIfParamsInvalid(RawImage image, bool forRead, bool forWrite)
        {
            if (!forRead && !forWrite)
            {
                throw new InvalidOperationException();
            }
            image.ThrowIfNot(MaskType.Byte, MaskType.Float, MaskType.Int16);
        }

        private void DetermineFormat(RawImage image)
        {
            imageType = image.FromRawImage();
        }

        private void GetPixelAccess(RawImage image, bool forRead, bool forWrite)
        {
            if (forRead)
            {
                readAccessor = image.GetReadAccess<T>();
            }
            if (forWrite)
            {
                writeAccessor = image.GetWriteAccess<T>();
            }
        }

        private void CachePropertiesLocally(RawImage image)
        {
            strideY = image.Descriptor.StrideY;
            offset = image.Descriptor.Offset;
            width = image.Descriptor.Width;
            height = image.Descriptor.Height;
        }

        
        public int Width
        {
            get { return width; }
        }

        public int Height
        {
            get { return height; }
        }

        /// <summary>
        /// Returns a new array of Width elements copied from the given row; changing it does not
        /// affect the image until SetHorizontalLine writes it back.
        /// </summary>
        public T[] GetHorizontalLine(int row)
        {
            switch (imageType)
            {
                case MaskType.Byte:
                    return CopyHorizontalByteLineFromImage(row) as T[];
                case MaskType.Float:
                    return CopyHorizontalFloatLineFromImage(row) as T[];
                case MaskType.Int16:
                    return CopyHorizontalInt16LineFromImage(row) as T[];
                default:
                    throw new NotSupportedException("unsupported format");
            }
        }

        /// <summary>
        /// Writes exactly Width elements of rowData into the given row, so rowData must hold at
        /// least that many; for Int16 images rowData is cast to ushort[], so T must be ushort.
        /// </summary>
        public void SetHorizontalLine(T[] rowData, int row)
        {
            switch (imageType)
            {
                case MaskType.Byte:
                    CopyHorizontalByteLineToImage(rowData as byte[], row);
                    break;
                case MaskType.Float:
                    CopyHorizontalFloatLineToImage(rowData as float[], row);
                    break;
                case MaskType.Int16:
                    CopyHorizontalInt16LineToImage(rowData as ushort[], row);
                    break;
                default:
                    throw new NotSupportedException("unsupported format");
            }
        }

        /// <summary>
        /// Returns a new array of Height elements taken from one column, one element per row from
        /// the top.
        /// </summary>
        public T[] GetVerticalLine(int column)
        {
            switch (imageType)
            {
                case MaskType.Byte:
                    return CopyVerticalByteLineFromImage(column) as T[];
                case MaskType.Float:
                    return CopyVerticalFloatLineFromImage(column) as T[];
                case MaskType.Int16:
                    return CopyVerticalInt16LineFromImage(column) as T[];
                default:
                    throw new NotSupportedException("unsupported format");
            }
        }

        /// <summary>
        /// Writes the first Height elements of columnData into one column, top row first.
        /// </summary>
        public void SetVerticalLine(T[] columnData, int column)
        {
            switch (imageType)
            {
                case MaskType.Byte:
                    CopyVerticalByteLineToImage(columnData as byte[], column);
                    break;
                case MaskType.Float:
                    CopyVerticalFloatLineToImage(columnData as float[], column);
                    break;
                case MaskType.Int16:
                    CopyVerticalInt16LineToImage(columnData as ushort[], column);
                    break;
                default:
                    throw new NotSupportedException("unsupported format");
            }
        }

        /// <summary>
        /// Lazy iterator: a row is copied only when the enumerator reaches it, so the accessor must
        /// stay undisposed until enumeration ends; each step yields a separate array.
        /// </summary>
        public IEnumerable<T[]> GetHorizontalLines()
        {
            for (int y = 0; y < height; y++)
            {
                yield return GetHorizontalLine(y);
            }
        }

        public IEnumerable<T[]> GetVerticalLines()
        {
            for (int x = 0; x < width; x++)
            {
                yield return GetVerticalLine(x);
            }
        }

        /// <summary>
        /// The row start is row * strideY + offset, passed to the read accessor's Ptr; Marshal.Copy
        /// then reads width contiguous elements from there.
        /// </summary>
        private byte[] CopyHorizontalByteLineFromImage(int row)
        {
            byte[] line = new byte[width];
            Marshal.Copy(readAccessor.Ptr(row * strideY + offset), line, 0, width);
            return line;
        }

        private float[] CopyHorizontalFloatLineFromImage(int row)
        {
            float[] line = new float[width];
            Marshal.Copy(readAccessor.Ptr(row * strideY + offset), line, 0, width);
            return line;
        }

        /// <summary>
        /// Reads the row as short, then block-copies width * 2 bytes into a ushort array so the bit
        /// patterns are kept: a stored -1 comes back as 65535.
        /// </summary>
        private ushort[] CopyHorizontalInt16LineFromImage(int row)
        {
            short[] line = new short[width];
            Marshal.Copy(readAccessor.Ptr(row * strideY + offset), line, 0, width);
            ushort[] result = new ushort[line.Length];
            Buffer.BlockCopy(line, 0, result, 0, width * 2);
            return result;
        }

        private void CopyHorizontalByteLineToImage(byte[] line, int row)
        {
            IntPtr ptr = writeAccessor.Ptr(row * strideY + offset);
            Marshal.Copy(line, 0, ptr, width);
        }
        private void CopyHorizontalFloatLineToImage(float[] line, int row)
        {
            IntPtr ptr = writeAccessor.Ptr(row * strideY + offset);
            Marshal.Copy(line, 0, ptr, width);
        }

        /// <summary>
        /// Reverse of the ushort read: line.Length * 2 bytes are reinterpreted as short before
        /// copying, so 65535 is stored as -1; line must hold at least width elements or
        /// Marshal.Copy throws.
        /// </summary>
        private void CopyHorizontalInt16LineToImage(ushort[] line, int row)
        {
            short[] signedLine = new short[line.Length];
            Buffer.BlockCopy(line, 0, signedLine, 0, line.Length * 2);
            IntPtr ptr = writeAccessor.Ptr(row * strideY + offset);
            Marshal.Copy(signedLine, 0, ptr, width);
        }

        /// <summary>
        /// Walks the column with a raw byte pointer that starts at Ptr(offset + column) and
        /// advances strideY bytes per row; with offset 0, strideY 640 and column 3, it starts at
        /// Ptr(3) and then reads 640, 1280, … bytes further on.
        /// </summary>
        private byte[] CopyVerticalByteLineFromImage(int column)
        {
            byte[] result = new byte[height];
            var accessor = this.readAccessor as ReadAccessor<byte>;
            unsafe
            {
                byte* ptr = (byte*)accessor.Ptr(offset + column).ToPointer();
                for (int i = 0; i < height; i++)
                {
                    result[i] = *ptr;
                    ptr += strideY;
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the accessor's [row, column] indexer instead of pointer arithmetic, reading one
        /// element per row.
        /// </summary>
        private float[] CopyVerticalFloatLineFromImage(int column)
        {
            float[] result = new float[height];
            var accessor = this.readAccessor as ReadAccessor<float>;
            for (int i = 0; i < height; i++)
            {
                result[i] = accessor[i, column];
            }
            return result;
        }

        private ushort[] CopyVerticalInt16LineFromImage(int column)
        {
            ushort[] result = new ushort[height];
            var accessor = this.readAccessor as ReadAccessor<ushort>;
            for (int i = 0; i < height; i++)
            {
                result[i] = accessor[i, column];
            }
            return result;
        }
        /// <summary>
        /// Same pointer walk as the byte column read, but it stores line[i] at each row; line needs
        /// at least Height elements.
        /// </summary>
        private void CopyVerticalByteLineToImage(byte[] line, int column)
        {
            var accessor = this.writeAccessor as WriteAccessor<byte>;
            unsafe
            {
                byte* ptr = (byte*)accessor.Ptr(offset + column).ToPointer();
                for (int i = 0; i < height; i++)
                {
                    *ptr = line[i];
                    ptr += strideY;
                }
            }
        }

        private void CopyVerticalFloatLineToImage(float[] line, int column)
        {
            var accessor = this.writeAccessor as WriteAccessor<float>;
            for (int i = 0; i < height; i++)
            {
                accessor[i, column] = line[i];
            }
            
        }
        private void CopyVerticalInt16LineToImage(ushort[] line, int column)
        {
            var accessor = this.writeAccessor as WriteAccessor<ushort>;
            for (int i = 0; i < height; i++)
            {
                accessor[i, column] = line[i];
            }
        }

        /// <summary>
        /// The static pixel helpers read or write one element at a raw address through a
        /// one-element array and use no instance state; the Int helpers reinterpret between short
        /// and ushort in the same way as the line helpers.
        /// </summary>
        public static byte GetBytePixelFromImage(IntPtr pixelPtr)
        {
            byte[] line = new byte[1];
            Marshal.Copy(pixelPtr, line, 0, 1);
            return line[0];
        }
        public static float GetFloatPixelFromImage(IntPtr pixelPtr)
        {
            float[] line = new float[1];
            Marshal.Copy(pixelPtr, line, 0, 1);
            return line[0];
        }

        public static ushort GetIntPixelFromImage(IntPtr pixelPtr)
        {
            short[] line = new short[1];
            Marshal.Copy(pixelPtr, line, 0, 1);
            ushort[] result = new ushort[1];
            Buffer.BlockCopy(line, 0, result, 0, 2);
            return result[0];
        }

        public static void SetBytePixel(byte pixelData, IntPtr pixelPtr)
        {
            Marshal.Copy(new byte[] { pixelData }, 0, pixelPtr, 1);
        }

        public static void SetFloatPixel(float pixelData, IntPtr pixelPtr)
        {
            Marshal.Copy(new float[] { pixelData }, 0, pixelPtr, 1);
        }

        /// <summary>
        /// The ushort's two bytes are copied into a short so Marshal.Copy's short overload can
        /// store the same bit pattern.
        /// </summary>
        public static void SetIntPixel(ushort pixelData, IntPtr pixelPtr)
        {
            ushort[] ushortArray = new ushort[] { pixelData };
            short[] shortArray = new short[1];
            Buffer.BlockCopy(ushortArray, 0, shortArray, 0, 2);
            Marshal.Copy(shortArray, 0, pixelPtr, 1);
        }

        /// <summary>
        /// Guards Dispose so the accessors are released at most once.
        /// </summary>
        bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose (disposing true) releases the accessors; this class has no
        /// finalizer, so a call with false only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (readAccessor != null)
                    {
                        readAccessor.Dispose();
                    }
                    if (writeAccessor != null)
                    {
                        writeAccessor.Dispose();
                    }
                }
                disposed = true;
            }
        }
    }
}
