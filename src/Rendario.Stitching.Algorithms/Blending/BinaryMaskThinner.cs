/*
 * Shrinks the non-zero runs of an 8-bit mask along each row and then along each column, producing
 * a thinned copy or thinning in place. Each run (a "step") between zero pixels is shortened only
 * on sides that face a zero pixel: a run touching an image edge keeps that edge, and a run
 * spanning a whole line is left as it is. How much is removed comes from ThinningMode,
 * ThinningSize and MinimumSizeWhenThinned. Float masks are converted to bytes, thinned and
 * converted back. The vertical pass either rotates the image to reuse the row code or reads
 * columns directly, depending on OptimizationMode.
 */
using System;
using System.Linq;
using Rendario.Imaging;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Blending
{
    public class BinaryMaskThinner
    {
        /// <summary>
        /// Selects the vertical pass: Speed thins a rotated temporary copy, Memory reads and writes
        /// columns directly.
        /// </summary>
        public enum OptimizationModeType
        {
            Speed,
            Memory
        }
            
        /// <summary>
        /// Thinned runs are written as 255 and cleared pixels as 0. On input only 0 counts as a
        /// valley, and any other value belongs to a step.
        /// </summary>
        const byte UpValue = 255;
        const byte DownValue = 0;

        /// <summary>
        /// Last input line and its thinned result; consecutive identical lines reuse the cached
        /// array. Cleared at the start of every pass so a result computed under earlier
        /// ThinningMode or size settings is never reused.
        /// </summary>
        byte[] previousScanLine = null;
        byte[] previousThinnedScanLine = null;

        public MaskThinningMode ThinningMode { get; set; }
        public int ThinningSize { get; set; }
        public int MinimumSizeWhenThinned { get; set; }

        public OptimizationModeType OptimizationMode { get; set; }

        /// <summary>
        /// Defaults: each run is halved, ThinningSize 10 (read only by the two fixed modes),
        /// minimum 1, and the rotating vertical pass.
        /// </summary>
        public BinaryMaskThinner()
        {
            ThinningMode = MaskThinningMode.HalfWayThinning;
            ThinningSize = 10;
            MinimumSizeWhenThinned = 1;
            OptimizationMode = OptimizationModeType.Speed;
        }

        /// <summary>
        /// The horizontal pass writes into a fresh image with the byte image's descriptor, then the
        /// vertical pass thins that result in place, so columns are thinned after rows have already
        /// shrunk. The byte copy is disposed before converting back, and a non-byte input gets a
        /// new image in its own format.
        /// </summary>
        public RawImage Thin(RawImage maskToContract)
        {
            ThrowIfInvalidFormat(maskToContract);
            RawImage bitmap = AssureGrayscale8Bit(maskToContract);

            ClearScanLineCache();
            RawImage thinned = new RawImage(bitmap.Descriptor, RawImage.Access.WRITEONLY);
            DoHorizontalThinning(bitmap, thinned);
            DoVerticalThinning(thinned, thinned);
            DisposeIfConverted(maskToContract, bitmap);

            thinned = AssureOriginalFormat(maskToContract, thinned);
            return thinned;
        }

        /// <summary>
        /// Byte masks only, since no format conversion happens here. Both passes read and write the
        /// same image; each line is read whole before its thinned version is written back, and
        /// lines are thinned independently.
        /// </summary>
        public void ThinInPlace(RawImage maskToContract)
        {
            ThrowIfInvalidFormatForInPlace(maskToContract);
            DoHorizontalThinning(maskToContract, maskToContract);
            DoVerticalThinning(maskToContract, maskToContract);
        }

        /// <summary>
        /// Single-pass variant with the same validation, conversion and disposal sequence as Thin.
        /// </summary>
        public RawImage ThinHorizontally(RawImage maskToContract)
        {
            ThrowIfInvalidFormat(maskToContract);
            RawImage bitmap = AssureGrayscale8Bit(maskToContract);

            ClearScanLineCache();
            RawImage thinned = new RawImage(bitmap.Descriptor, RawImage.Access.WRITEONLY);
            DoHorizontalThinning(bitmap, thinned);
            DisposeIfConverted(maskToContract, bitmap);

            thinned = AssureOriginalFormat(maskToContract, thinned);
            return thinned;
        }

        public RawImage ThinVertically(RawImage maskToContract)
        {
            ThrowIfInvalidFormat(maskToContract);
            RawImage bitmap = AssureGrayscale8Bit(maskToContract);

            ClearScanLineCache();
            RawImage thinned = new RawImage(bitmap.Descriptor, RawImage.Access.WRITEONLY);
            DoVerticalThinning(bitmap, thinned);
            DisposeIfConverted(maskToContract, bitmap);

            thinned = AssureOriginalFormat(maskToContract, thinned);
            return thinned;
        }

        /// <summary>
        /// Byte input needs nothing; otherwise the thinned byte image is converted to the input's
        /// descriptor and then disposed.
        /// </summary>
        static RawImage AssureOriginalFormat(RawImage imageInOriginalFormat, RawImage thinned)
        {
            if (imageInOriginalFormat.IsByteType() == false)
            {
                RawImage convertedToOriginalFormat = MaskConversion.ToFormat(thinned, imageInOriginalFormat.Descriptor);
                thinned.Dispose();
                thinned = convertedToOriginalFormat;
            }
            return thinned;
        }

        static void ThrowIfInvalidFormat(RawImage maskToContract)
        {
            if (maskToContract.IsByteType() == false && maskToContract.IsFloatType() == false)
            {
                throw new ArgumentException("Invalid encoding, should be float or 8-bit grayscale");
            }
        }
        static void ThrowIfInvalidFormatForInPlace(RawImage maskToContract)
        {
            if (maskToContract.IsByteType() == false)
            {
                throw new ArgumentException("In-place operation is only possible for 8-bit image");
            }
        }

        /// <summary>
        /// Returns the input itself when it is already 8-bit, so DisposeIfConverted can tell by
        /// reference whether a temporary was made.
        /// </summary>
        static RawImage AssureGrayscale8Bit(RawImage maskToContract)
        {
            RawImage bitmap = maskToContract;
            if (maskToContract.IsByteType() == false)
            {
                bitmap = MaskConversion.ToByteImage(maskToContract);
            }

            return bitmap;
        }

        static void DisposeIfConverted(RawImage maskToContract, RawImage bitmap)
        {
            if (bitmap != maskToContract)
            {
                bitmap.Dispose();
            }
        }

        void ClearScanLineCache()
        {
            previousScanLine = null;
            previousThinnedScanLine = null;
        }

        /// <summary>
        /// Reads each row, thins it through the cache and writes it to the same row index;
        /// maskImage and thinnedImage may be the same image.
        /// </summary>
        void DoHorizontalThinning(RawImage maskImage, RawImage thinnedImage)
        {
            RawImageLineAccessor<byte> maskReader = RawImageLineAccessor<byte>.GetReadAccess(maskImage);
            RawImageLineAccessor<byte> thinnedWriter = RawImageLineAccessor<byte>.GetWriteAccess(thinnedImage);

            ClearScanLineCache();
            int height = (int)maskImage.Descriptor.Height;
            for (int line = 0; line < height; line++)
            {
                byte[] scanline = maskReader.GetHorizontalLine(line);
                byte[] thinnedScanLine = GetThinnedScanLine(scanline);
                thinnedWriter.SetHorizontalLine(thinnedScanLine, line);
            }
            maskReader.Dispose();
            thinnedWriter.Dispose();
        }

        void DoVerticalThinning(RawImage maskImage, RawImage thinnedImage)
        {
            if (OptimizationMode == OptimizationModeType.Speed)
            {
                DoVerticalThinningFast(maskImage, thinnedImage);
            }
            else
            {
                DoVerticalThinningMemoryEfficient(maskImage, thinnedImage);
            }
        }

        /// <summary>
        /// The rotated copy is thinned in place as rows, then written back into thinnedImage with
        /// the reverse layout, which costs one extra full-size image.
        /// </summary>
        void DoVerticalThinningFast(RawImage maskImage, RawImage thinnedImage)
        {
            // for speed sake, we rotate the image 90 degrees making it possible to read out horizontal lines instead of vertical ones.
            RIPL ripl = new RIPL();
            RawImage rotatedMask = ripl.Conversions.Recode(maskImage, RIPL.Reformat_Layout.Row_WinReorient);
            DoHorizontalThinning(rotatedMask, rotatedMask);
            ripl.Conversions.Recode(thinnedImage, rotatedMask, RIPL.Reformat_Layout.Column_WinReorient);
            rotatedMask.Dispose();
        }

        /// <summary>
        /// Avoids the extra image by reading and writing columns through the accessor; the loop
        /// runs over the width, one column per iteration.
        /// </summary>
        void DoVerticalThinningMemoryEfficient(RawImage maskImage, RawImage thinnedImage)
        {
            RawImageLineAccessor<byte> maskReader = RawImageLineAccessor<byte>.GetReadAccess(maskImage);
            RawImageLineAccessor<byte> thinnedWriter = RawImageLineAccessor<byte>.GetWriteAccess(thinnedImage);

            ClearScanLineCache();
            int width = (int)maskImage.Descriptor.Width;
            for (int line = 0; line < width; line++)
            {
                byte[] scanline = maskReader.GetVerticalLine(line);
                byte[] thinnedScanLine = GetThinnedScanLine(scanline);
                thinnedWriter.SetVerticalLine(thinnedScanLine, line);
            }
            maskReader.Dispose();
            thinnedWriter.Dispose();
        }

        /// <summary>
        /// Compares by content, not reference, and only with the immediately preceding line; the
        /// returned array may be the same instance for several lines.
        /// </summary>
        byte[] GetThinnedScanLine(byte[] scanLine)
        {
            byte[] thinned;
            if (AreEqualScanLines(scanLine, previousScanLine))
            {
                thinned = previousThinnedScanLine;
            }
            else
            {
                thinned = CreateThinnedScanLine(scanLine);
                previousScanLine = scanLine;
                previousThinnedScanLine = thinned;
            }
            return thinned;
        }

        /// <summary>
        /// Walks the line once. Zeros stay zero, since the new array already is, and each maximal
        /// non-zero run is measured, thinned and copied in at its start. Example with
        /// HalfWayThinning: [0,255,255,255,255,0] has an interior run of 4, split 2+2 with each
        /// side losing 1, giving [0,0,255,255,0,0].
        /// </summary>
        byte[] CreateThinnedScanLine(byte[] scanLine)
        {
            byte[] thinnedScanLine = new byte[scanLine.Length];
            int startIndex = 0;
            while (startIndex < scanLine.Length)
            {
                if (AtValley(scanLine[startIndex]))
                {
                    thinnedScanLine[startIndex] = DownValue; // default is already down, but still...
                    startIndex++;
                }
                else
                {
                    int stepLength = CountUntilStepEnd(scanLine, startIndex);
                    // we found a step. Process it
                    byte[] thinnedStep = CreateThinnedStep(scanLine, startIndex, stepLength);
                    InsertStepIntoScanline(thinnedStep, thinnedScanLine, startIndex);
                    startIndex = startIndex + stepLength;
                    // now we have either found a valley or the end. If the end, then while condition will not be met 
                }
            }
            return thinnedScanLine;
        }


        /// <summary>
        /// Picks which sides to shrink. A full-line run returns the scanline itself, keeping its
        /// original values; a run at the left edge loses pixels only on its right, one at the right
        /// edge only on its left, and an interior run from both sides.
        /// </summary>
        byte[] CreateThinnedStep(byte[] scanLine, int stepStartIndex, int stepLength)
        {
            byte[] step;
            if (StepIsFullScanLine(scanLine, stepStartIndex, stepLength))
            {
                // step covers the full scan line, so we just send back the whole scan line
                step = scanLine;
            }
            else if (StepStartedAtLeftBorder(stepStartIndex))
            {
                step = CreateStepThinnedAtRightSide(stepLength, MinimumSizeWhenThinned);
            }
            else if (StepEndedAtRightBorder(scanLine, stepStartIndex, stepLength))
            {
                step = CreateStepThinnedAtLeftSide(stepLength, MinimumSizeWhenThinned);
            }
            else
            {
                step = CreateStepThinnedFromBothSides(stepLength, MinimumSizeWhenThinned);
            }
            return step;
        }

        /// <summary>
        /// Keeps the first stepLength - thinningAmount entries at 255 and leaves the rest 0.
        /// Example: length 10 with HalfWayThinning gives an amount of 5, so indices 0-4 are set.
        /// </summary>
        byte[] CreateStepThinnedAtRightSide(int stepLength, int minimumSizeAfterThinning)
        {
            int thinningAmount = GetOneSidedThinningSize(stepLength, minimumSizeAfterThinning);

            byte[] thinnedStep = new byte[stepLength];
            for (int i = 0; i < stepLength - thinningAmount; i++)
            {
                thinnedStep[i] = UpValue;
            }
            return thinnedStep;
        }

        /// <summary>
        /// Mirror of the right-side case: indices below thinningAmount stay 0 and the rest are set.
        /// </summary>
        byte[] CreateStepThinnedAtLeftSide(int stepLength, int minimumSizeAfterThinning)
        {
            int thinningAmount = GetOneSidedThinningSize(stepLength, minimumSizeAfterThinning);

            byte[] thinnedStep = new byte[stepLength];
            for (int i = thinningAmount; i < stepLength; i++)
            {
                thinnedStep[i] = UpValue;
            }
            return thinnedStep;
        }
        /// <summary>
        /// Splits the run, giving the extra pixel of an odd length to the right half. The left half
        /// shrinks at its left end and the right half at its right end, so the kept pixels stay in
        /// the middle. Example: length 7 with HalfWayThinning splits 3+4, losing 1 and 2, so
        /// indices 1-4 remain.
        /// </summary>
        byte[] CreateStepThinnedFromBothSides(int stepLength, int minimumSizeAfterThinning)
        {
            int leftStepLength = stepLength / 2;
            int rightStepLength = stepLength - leftStepLength;
            int rightStepStartIndex = leftStepLength;
            // Integer division turns the default minimum of 1 into 0 per side. With
            // FixedSizeLowerLimit and ThinningSize 10, an interior run of 6 splits 3+3 and both
            // halves are cleared completely.
            int minimumSizeOfOneStepAfterThinning = minimumSizeAfterThinning / 2;
            byte[] leftStep = CreateStepThinnedAtLeftSide(leftStepLength, minimumSizeOfOneStepAfterThinning);
            byte[] rightStep = CreateStepThinnedAtRightSide(rightStepLength, minimumSizeOfOneStepAfterThinning);
            byte[] total = new byte[stepLength];
            InsertStepIntoScanline(leftStep, total, 0);
            InsertStepIntoScanline(rightStep, total, rightStepStartIndex);
            return total;
        }

        /// <summary>
        /// FixedSize removes ThinningSize capped at the run length and ignores the minimum.
        /// HalfWayThinning removes half, rounded down, and also ignores it. FixedSizeLowerLimit
        /// removes ThinningSize but at most length minus minimum, never below 0. Example: length 8,
        /// ThinningSize 10 and minimum 1 give 8, 4 and 7 respectively.
        /// </summary>
        int GetOneSidedThinningSize(int stepLength, int minimumSizeAfterThinning)
        {
            int halfwayPoint = stepLength / 2;
            int maximumSizeOfThinning = Math.Max(stepLength - minimumSizeAfterThinning, 0);

            int thinningAmount;
            switch (ThinningMode)
            {
                case MaskThinningMode.FixedSize:
                    thinningAmount = ThinningSize > stepLength ? stepLength : ThinningSize;
                    break;
                case MaskThinningMode.HalfWayThinning:
                    thinningAmount = halfwayPoint;
                    break;
                case MaskThinningMode.FixedSizeLowerLimit:
                    thinningAmount = ThinningSize > maximumSizeOfThinning ? maximumSizeOfThinning : ThinningSize;
                    break;
                default:
                    throw new NotSupportedException("Unsupported contraction mode");
            }

            return thinningAmount;
        }

        static void InsertStepIntoScanline(byte[] step, byte[] destination, int startIndexInDestination)
        {
            Array.Copy(step, 0, destination, startIndexInDestination, step.Length);
        }

        /// <summary>
        /// True for the same array or two nulls and false when only one is null or the lengths
        /// differ; otherwise true only if every byte matches. The first line of a pass compares
        /// against null and so is always computed.
        /// </summary>
        static bool AreEqualScanLines(byte[] line1, byte[] line2)
        {
            if (line1 == line2)
            {
                return true;
            }
            if (line1 == null && line2 == null)
            {
                return true;
            }
            if (line1 == null && line2 != null)
            {
                return false;
            }
            if (line1 != null && line2 == null)
            {
                return false;
            }
            if (line1.Length != line2.Length)
            {
                return false;
            }

            int index = 0;
            for (index = 0; index < line1.Length; index++)
            {
                if (line1[index] != line2[index])
                {
                    break;
                }
            }
            return index == line1.Length;

        }
        static bool AtStep(byte value)
        {
            return value == UpValue;
        }

        static bool AtValley(byte value)
        {
            return value == DownValue;
        }

        /// <summary>
        /// Counts consecutive non-zero values from startIndex up to the next 0 or the end. It is
        /// called only at a non-zero value, so the count is at least 1 and the walk in
        /// CreateThinnedScanLine always advances.
        /// </summary>
        static int CountUntilStepEnd(byte[] scanLine, int startIndex)
        {
            int stepLength = 0;
            for (int i = startIndex; i < scanLine.Length; i++)
            {
                if (AtValley(scanLine[i]))
                {
                    // no more step
                    break;
                }
                stepLength++;
            }
            return stepLength;
        }

        static bool StepIsFullScanLine(byte[] scanLine, int stepStartIndex, int stepLength)
        {
            return (stepStartIndex == 0 && scanLine.Length == stepLength);
        }

        static bool StepStartedAtLeftBorder(int stepStartIndex)
        {
            return (stepStartIndex == 0);
        }

        static bool StepEndedAtRightBorder(byte[] scanLine, int stepStartIndex, int stepLength)
        {
            return stepStartIndex + stepLength == scanLine.Length;
        }

    }
}
