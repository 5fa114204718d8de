/*
 * Tests for the mask tools in the Blending namespace: mask creators, thinners, filters, format
 * conversions, line accessors, per-pixel operators, the imprinter, the blender and boolean
 * operations. Each test builds small masks by hand with ByteMask or converts them to the binary,
 * 16-bit and float formats. It then runs one operation and reads single pixels back through Value,
 * which picks the element type from the mask's descriptor. White reads as 1 in binary and float
 * masks, 255 in byte masks and 65535 in 16-bit masks. Many tests also check that an unsupported
 * format is refused with an exception.
 */
using System;
using System.Drawing;
using System.Linq;
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.Blending;
using Rendario.Stitching.Types;
using Xunit;

namespace Rendario.Stitching.Algorithms.Tests
{
    public class MaskTests
    {
        /// <summary>A pixel of a mask of any of the mask formats, as a number.</summary>
        private static double Value(RawImage mask, int x, int y) => mask.Descriptor switch
        {
            { Encoding: RawImage.Encoding.FLOATING } => mask.GetReadAccess<float>()[y, x],
            { Bits: 16 } => mask.GetReadAccess<ushort>()[y, x],
            _ => mask.GetReadAccess<byte>()[y, x]
        };

        /// <summary>
        /// Builds an 8-bit unsigned mask whose pixel at column x and row y is value(x, y). The
        /// callback takes x first, while the access is indexed [row, column]. The mask is opened
        /// read-write because several tests change it in place after building it.
        /// </summary>
        private static RawImage ByteMask(int width, int height, Func<int, int, byte> value)
        {
            var mask = new RawImage(width, height, RawImage.Encoding.UNSIGNED, 8, RawImage.Access.READWRITE);
            var pixels = mask.GetWriteAccess<byte>();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y, x] = value(x, y);
            return mask;
        }

        /// <summary>
        /// Each row pairs a mask type with its white value as Value reads it: 1 for binary and
        /// float, 255 for byte, 65535 for 16-bit.
        /// </summary>
        [Theory]
        [InlineData(MaskType.Binary, 1.0)]
        [InlineData(MaskType.Byte, 255.0)]
        [InlineData(MaskType.Int16, 65535.0)]
        [InlineData(MaskType.Float, 1.0)]
        public void Mask_creators_make_masks_of_each_type_that_read_back_as_that_type(MaskType type, double white)
        {
            using var binaryCreator = new BinaryMaskCreator();
            using RawImage filled = binaryCreator.CreateFilledMask(8, 6, type);
            using RawImage triangle = binaryCreator.CreateTriangleMask(20, 20, AdjacentPosition.BottomLeft, type);

            Assert.Equal(type, filled.FromRawImage());
            // (7, 5) is the bottom-right pixel of the 8 by 6 mask, so the fill reaches the far
            // edges.
            Assert.Equal(white, Value(filled, 7, 5));
            // In the 20 by 20 bottom-left triangle, (1, 18) near the bottom-left corner is white,
            // while its mirror (18, 1) near the top-right corner is black.
            Assert.Equal(white, Value(triangle, 1, 18));
            Assert.Equal(0, Value(triangle, 18, 1));
            // The linear creator is skipped for Int16 because it refuses that type, as the next
            // test shows.
            if (type != MaskType.Int16)
            {
                using RawImage linear = new LinearMaskCreator().CreateLinearMask(11, 4, MaskDirection.Horizontal, type);
                Assert.Equal(type, linear.FromRawImage());
                // Over 11 columns the horizontal ramp is black at column 0 and white at column 10.
                Assert.Equal((0, white), (Value(linear, 0, 2), Value(linear, 10, 2)));
            }
            binaryCreator.SetToWhite(filled, new Rectangle(0, 0, 8, 6));
            // Whitening the whole mask first makes the result independent of the fill. Blackening
            // the 2-column rectangle then leaves column 2 white and column 1 black, so the
            // rectangle's right edge is exclusive.
            binaryCreator.SetToBlack(filled, new Rectangle(0, 0, 2, 6));
            Assert.Equal(white, Value(filled, 2, 0));
            Assert.Equal(0, Value(filled, 1, 0));
        }

        [Fact]
        public void Linear_mask_rises_evenly_and_unsupported_formats_are_refused()
        {
            using var creator = new LinearMaskCreator();
            using RawImage linear = creator.CreateLinearMask(5, 9, MaskDirection.Vertical, 0f, 1f);
            using RawImage colour = new RawImage(4, 4, RawImage.Encoding.RGB, 24, RawImage.Access.READWRITE);

            // With 9 rows from 0 to 1, rows 0, 2, 4, 6 and 8 must read 0, 0.25, 0.5, 0.75 and 1,
            // an even rise of 1/8 per row. The values are compared without a tolerance.
            Assert.Equal(new[] { 0, 0.25, 0.5, 0.75, 1 }, new[] { 0, 2, 4, 6, 8 }.Select(y => Value(linear, 3, y)));
            // A 24-bit RGB image is no mask format, so setting pixels on it fails with this
            // message.
            Assert.Equal("Unknown image format for mask operations",
                Assert.Throws<NotSupportedException>(() => new BinaryMaskCreator().SetToWhite(colour, new Rectangle(0, 0, 2, 2))).Message);
            Assert.Throws<NotSupportedException>(() => creator.CreateLinearMask(4, 4, MaskDirection.Horizontal, MaskType.Int16));
        }

        [Fact]
        public void Reduced_artifact_masks_split_the_tile_and_add_corners()
        {
            // Rectangular corners of size 5 make the corner pixels easy to locate. The shape is
            // switched further down on the same creator.
            using var creator = new ReducedArtifactMaskCreator { AntiArtifactCornerShape = ReducedArtifactMaskCreator.CornerShape.Rectangular, AntiArtifactCornerSize = 5 };
            var size = new Size(20, 30);
            using RawImage left = creator.CreateLeftMask(size);
            using RawImage right = creator.CreateRightMask(size);
            using RawImage withCorner = creator.CreateLeftMask(size, AdjacentPosition.TopRight);

            // On a 20-pixel-wide tile the left mask is white on columns 0 to 9 and black from
            // column 10, and the right mask is its complement.
            Assert.Equal((255, 0), (Value(left, 9, 15), Value(left, 10, 15)));
            Assert.Equal((0, 255), (Value(right, 9, 15), Value(right, 10, 15)));
            // The top-right corner adds white at the left mask's right edge: rows 0 and 4 of
            // column 19 are white and row 5 is black, so the 5-pixel corner covers rows 0 to 4.
            Assert.Equal((255, 255, 0), (Value(withCorner, 19, 0), Value(withCorner, 19, 4), Value(withCorner, 19, 5)));
            // Left names an edge, not a corner, so a corner mask for it is refused.
            Assert.Throws<ArgumentException>(() => creator.CreateCornerMask(size, AdjacentPosition.Left));

            // a softened top right corner joins the left half's white along the top edge, as the rectangular one does
            creator.AntiArtifactCornerShape = ReducedArtifactMaskCreator.CornerShape.Triangular;
            using RawImage triangular = creator.CreateLeftMask(size, AdjacentPosition.TopRight);
            Assert.Equal((255, 0), (Value(triangular, 11, 4), Value(triangular, 18, 4)));
            creator.AntiArtifactCornerShape = ReducedArtifactMaskCreator.CornerShape.Circular;
            using RawImage circular = creator.CreateLeftMask(size, AdjacentPosition.TopRight);
            Assert.Equal((255, 0), (Value(circular, 11, 0), Value(circular, 18, 0)));
        }

        [Fact]
        public void Combined_masks_add_up_where_the_added_mask_overlaps_at_a_negative_offset()
        {
            using var creator = new ReducedArtifactMaskCreator();
            using RawImage source = ByteMask(10, 8, (x, y) => 100);
            using RawImage toAdd = ByteMask(10, 8, (x, y) => 50);

            // toAdd is placed with its origin at (-2, -1), so it covers source columns 0 to 7 and
            // rows 0 to 6, and only there are values summed.
            creator.CombineMasks(source, toAdd, new Point(-2, -1));

            // Inside the overlap 100 + 50 gives 150. Column 8 and row 7 lie outside it and keep
            // 100.
            Assert.Equal((150.0, 150.0), (Value(source, 0, 0), Value(source, 7, 6)));
            Assert.Equal((100.0, 100.0), (Value(source, 8, 0), Value(source, 0, 7)));
        }

        [Fact]
        public void Binary_thinner_shrinks_inner_steps_from_both_sides_and_keeps_the_format()
        {
            using RawImage mask = ByteMask(40, 6, (x, y) => x >= 10 && x < 30 ? (byte)255 : (byte)0);
            using RawImage floatMask = MaskImageConversion.ToFloatImage(mask);
            var thinner = new BinaryMaskThinner();

            using RawImage thinned = thinner.Thin(mask);
            using RawImage thinnedFloat = thinner.Thin(floatMask);

            // The 20-pixel white band on columns 10 to 29 must shrink by 5 pixels on each side to
            // columns 15 to 24. White reads as 255 in the byte result and 1 in the float result,
            // so each output keeps its input's format.
            for (int x = 0; x < 40; x++)
            {
                Assert.Equal(x >= 15 && x < 25 ? 255 : 0, Value(thinned, x, 3));
                Assert.Equal(x >= 15 && x < 25 ? 1 : 0, Value(thinnedFloat, x, 0));
            }
            // The in-place variant refuses the float mask that the copying Thin handled above.
            Assert.Throws<ArgumentException>(() => thinner.ThinInPlace(floatMask));
        }

        [Fact]
        public void Linear_and_gradual_thinners_turn_a_step_into_a_ramp()
        {
            using RawImage mask = ByteMask(60, 40, (x, y) => x < 30 ? (byte)255 : (byte)0);
            using var linear = new LinearMaskThinner { ThinningSize = 10 };
            using var gradual = new GradualMaskThinner { ThinningAreaSize = 12 };

            // Both thinners run on the same step at column 30 and are checked alike. The results
            // come from an array rather than using declarations, so each is disposed at the end of
            // its pass.
            foreach (RawImage ramp in new[] { linear.Thin(mask), gradual.Thin(mask) })
            {
                Assert.Equal(255, Value(ramp, 2, 20));
                Assert.Equal(0, Value(ramp, 57, 20));
                // Column 29, the last white column of the input, must take an intermediate value,
                // so the step has become a ramp.
                Assert.InRange(Value(ramp, 29, 20), 1, 254);
                // Along row 20 no pixel may exceed its left neighbour, so the ramp never rises
                // from white towards black.
                for (int x = 1; x < 60; x++)
                    Assert.True(Value(ramp, x, 20) <= Value(ramp, x - 1, 20), $"rises at {x}");
                ramp.Dispose();
            }
            using RawImage binary = MaskImageConversion.ToBinaryImage(mask);
            Assert.Throws<NotSupportedException>(() => gradual.Thin(binary));
        }

        [Fact]
        public void Mask_filters_and_operations_invert_flip_and_scale_masks()
        {
            using RawImage mask = ByteMask(4, 3, (x, y) => (byte)(x == 0 && y == 0 ? 255 : 50));
            using var filters = new MaskFilters();
            var operations = new MaskOperations();

            using RawImage inverse = filters.InverseMask(mask);
            using RawImage int16Inverse = operations.InverseMask(MaskImageConversion.ToInt16Image(mask));
            using RawImage binaryInverse = filters.InverseMask(MaskImageConversion.ToBinaryImage(mask));
            using RawImage flippedX = filters.FlipHorizontally(mask);
            using RawImage flippedY = filters.FlipVertically(mask);
            using RawImage toBinary = operations.ByteMaskToBinary(mask);

            // Inverting a byte mask maps v to 255 - v: 255 becomes 0 and 50 becomes 205.
            Assert.Equal((0, 205), (Value(inverse, 0, 0), Value(inverse, 1, 1)));
            // Conversion to 16-bit scales by 257, so 50 becomes 12850 and its inverse is 65535 -
            // 12850 = 52685.
            Assert.Equal((0, 65535 - 50 * 257), (Value(int16Inverse, 0, 0), Value(int16Inverse, 1, 1)));
            // In the binary copy only the 255 pixel is 1, so after inversion (0, 0) is 0 and the
            // others are 1.
            Assert.Equal((0, 1), (Value(binaryInverse, 0, 0), Value(binaryInverse, 1, 1)));
            // The white corner (0, 0) moves to (3, 0) under a horizontal flip and to (0, 2) under
            // a vertical flip of the 4 by 3 mask.
            Assert.Equal(255, Value(flippedX, 3, 0));
            Assert.Equal(255, Value(flippedY, 0, 2));
            // Byte to binary turns 255 into 1 and 50 into 0.
            Assert.Equal((1, 0), (Value(toBinary, 0, 0), Value(toBinary, 1, 1)));
            // InverseMask copies a binary mask above, but the in-place variant refuses that
            // format.
            Assert.Throws<NotSupportedException>(() => filters.InverseMaskInPlace(MaskImageConversion.ToBinaryImage(mask)));
        }

        [Fact]
        public void Mask_conversions_map_white_onto_each_format()
        {
            using RawImage mask = ByteMask(2, 1, (x, y) => (byte)(x * 255));

            // Byte white (255) maps to 1.0 in float, 65535 in 16-bit and 1 in binary, while 0
            // stays 0.
            Assert.Equal(1.0, Value(MaskImageConversion.ToFloatImage(mask), 1, 0));
            Assert.Equal(65535, Value(MaskImageConversion.ToInt16Image(mask), 1, 0));
            Assert.Equal((0, 1), (Value(MaskImageConversion.ToBinaryImage(mask), 0, 0), Value(MaskImageConversion.ToBinaryImage(mask), 1, 0)));
            // ToFormat takes a target descriptor, and passing the float copy's descriptor yields a
            // float mask.
            Assert.Equal(MaskType.Float, MaskImageConversion.ToFormat(mask, MaskImageConversion.ToFloatImage(mask).Descriptor).FromRawImage());
        }

        [Fact]
        public void Line_accessor_reads_and_writes_rows_and_columns_of_each_mask_type()
        {
            using RawImage bytes = ByteMask(3, 2, (x, y) => (byte)(10 * y + x));
            using RawImage words = MaskImageConversion.ToInt16Image(bytes);
            using RawImage floats = MaskImageConversion.ToFloatImage(bytes);

            // The byte mask holds 10 * row + column, so row 1 reads 10, 11, 12 and column 2 reads
            // 2, 12. Column 0 is then overwritten with 7 and 8.
            using (var accessor = RawImageLineAccessor<byte>.GetReadWriteAccess(bytes))
            {
                Assert.Equal(new byte[] { 10, 11, 12 }, accessor.GetHorizontalLine(1));
                Assert.Equal(new byte[] { 2, 12 }, accessor.GetVerticalLine(2));
                accessor.SetVerticalLine(new byte[] { 7, 8 }, 0);
            }
            using (var accessor = RawImageLineAccessor<ushort>.GetReadWriteAccess(words))
            {
                // After the 16-bit conversion each byte value is multiplied by 257. Row 0 is then
                // written as 1, 2, 3.
                Assert.Equal(new ushort[] { 2 * 257, 12 * 257 }, accessor.GetVerticalLine(2));
                accessor.SetHorizontalLine(new ushort[] { 1, 2, 3 }, 0);
            }
            using (var accessor = RawImageLineAccessor<float>.GetReadAccess(floats))
                Assert.Equal(12 / 255f, accessor.GetHorizontalLine(1)[2], 6);
            // The writes are checked only after each accessor's using block has ended.
            Assert.Equal((7, 8), (Value(bytes, 0, 0), Value(bytes, 0, 1)));
            Assert.Equal(3, Value(words, 2, 0));
            // Binary masks have no line access.
            Assert.Throws<NotSupportedException>(() => RawImageLineAccessor<byte>.GetReadAccess(MaskImageConversion.ToBinaryImage(bytes)));
        }

        [Fact]
        public void Mask_operator_applies_an_operation_to_each_pixel()
        {
            using RawImage mask = ByteMask(3, 2, (x, y) => (byte)(x + y));
            using RawImage other = ByteMask(3, 2, (x, y) => 100);

            // Pixel (2, 1) starts at 3, is doubled to 6 and then gets the other mask's 100, giving
            // 106. Both calls change mask in place.
            MaskOperator.OnEachPixel<byte>(mask, value => (byte)(value * 2));
            MaskOperator.OnEachPixel<byte, byte>(mask, other, (a, b) => (byte)(a + b));

            Assert.Equal(106, Value(mask, 2, 1));
            // A 2 by 2 mask against the 3 by 2 mask is a size mismatch and is refused.
            Assert.Throws<ArgumentException>(() => MaskOperator.OnEachPixel<byte, byte>(mask, ByteMask(2, 2, (x, y) => 0), (a, b) => a));
        }

        [Fact]
        public void Imprinter_marks_used_pixels_and_extracts_them_as_a_mask()
        {
            using RawImage image = ByteMask(3, 1, (x, y) => (byte)(x == 0 ? 0 : 90));
            using var imprinter = new MaskImprinter();

            using RawImage unused = imprinter.ExtractUsedPixelsMask(image);
            // Imprinting runs between the two extractions, so each extraction sees a different
            // state of the same image.
            imprinter.ImprintUsedPixels(image);
            using RawImage used = imprinter.ExtractUsedPixelsMask(image);

            // Before imprinting, the zero pixel counts as unused (0) and the 90 pixel as used
            // (255).
            Assert.Equal((0, 255), (Value(unused, 0, 0), Value(unused, 1, 0)));
            // Imprinting raises the zero pixel to 1 and leaves 90 alone, so the second extraction
            // marks (0, 0) as used.
            Assert.Equal((1, 90), (Value(image, 0, 0), Value(image, 1, 0)));
            Assert.Equal(255, Value(used, 0, 0));
            Assert.Throws<NotSupportedException>(() => imprinter.ImprintUsedPixels(MaskImageConversion.ToFloatImage(image)));
        }

        [Fact]
        public void Mask_blender_weighs_two_images_by_the_mask()
        {
            using RawImage source = ByteMask(2, 1, (x, y) => 200);
            using RawImage other = ByteMask(2, 1, (x, y) => 100);
            using RawImage byteMask = ByteMask(2, 1, (x, y) => (byte)(x == 0 ? 255 : 51));
            using RawImage floatMask = MaskImageConversion.ToFloatImage(byteMask);
            using RawImage floats = MaskImageConversion.ToFloatImage(source);
            using var blender = new MaskBlender();

            // BlendImages writes into source. Mask 255 keeps source's 200, and mask 51, which is
            // 0.2, gives 0.2 * 200 + 0.8 * 100 = 120.
            blender.BlendImages(source, other, byteMask);
            // MaskBlend multiplies the float image by the float mask, giving 200/255 * 0.2 at
            // column 1, checked to 5 decimals.
            blender.MaskBlend(floats, floatMask);

            Assert.Equal((200, 120), (Value(source, 0, 0), Value(source, 1, 0)));
            Assert.Equal(200 / 255.0 * 0.2, Value(floats, 1, 0), 5);
            // A byte source with a float second image is refused.
            Assert.Throws<NotSupportedException>(() => blender.BlendImages(source, floats, byteMask));
        }

        [Fact]
        public void Boolean_operations_combine_masks_pixel_by_pixel()
        {
            using RawImage a = ByteMask(4, 1, (x, y) => (byte)(x < 2 ? 255 : 0));
            using RawImage b = ByteMask(4, 1, (x, y) => (byte)(x % 2 == 0 ? 255 : 0));
            using RawImage or = a.Clone(), and = a.Clone(), xor = a.Clone(), sum = a.Clone();

            // Each operation overwrites its first argument, so each one works on its own clone of
            // a (255, 255, 0, 0) against b (255, 0, 255, 0).
            MaskBooleanOperations.Or(or, b);
            MaskBooleanOperations.And(and, b);
            MaskBooleanOperations.Xor(xor, b);
            MaskBooleanOperations.BooleanAdd(sum, b);

            Assert.Equal(new double[] { 255, 255, 255, 0 }, Enumerable.Range(0, 4).Select(x => Value(or, x, 0)));
            Assert.Equal(new double[] { 255, 0, 0, 0 }, Enumerable.Range(0, 4).Select(x => Value(and, x, 0)));
            Assert.Equal(new double[] { 0, 255, 255, 0 }, Enumerable.Range(0, 4).Select(x => Value(xor, x, 0)));
            // For these inputs BooleanAdd gives the same result as Or.
            Assert.Equal(new double[] { 255, 255, 255, 0 }, Enumerable.Range(0, 4).Select(x => Value(sum, x, 0)));
            // Float masks are refused.
            Assert.Throws<NotSupportedException>(() => MaskBooleanOperations.Or(MaskImageConversion.ToFloatImage(a), MaskImageConversion.ToFloatImage(b)));
        }
    }
}
