/*
 * Builds the library's factories with NullLogger instances, which discard all log output, so tests
 * get the object graph a caller would assemble without configuring logging. Every call constructs
 * new factories.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Rendario.Stitching.Algorithms.Alignment;
using Rendario.Stitching.Algorithms.Alignment.Factories;
using Rendario.Stitching.Algorithms.Blending.Factories;
using Rendario.Stitching.Algorithms.Positioning.Factories;

namespace Rendario.Stitching.Algorithms.Tests
{
    /// <summary>The library's factories, joined as a caller joins them.</summary>
    internal static class Wiring
    {
        /// <summary>
        /// The combined validator factory is assembled from the score auto-threshold, loop-conflict
        /// and shift-sanity factories, in the order its constructor takes them.
        /// </summary>
        public static BorderOverlapAlignerValidatorFactory ValidatorFactory() =>
            new BorderOverlapAlignerValidatorFactory(
                new ScoreAutoThresholdValidatorFactory(NullLogger<ScoreAutoThresholdValidator>.Instance),
                new LocalRegistrationConflictValidatorFactory(NullLogger<LocalRegistrationConflictValidator>.Instance),
                new ShiftSanityValidatorFactory(NullLogger<ShiftSanityValidator>.Instance),
                NullLogger<BorderOverlapAlignerValidator>.Instance);

        /// <summary>
        /// Each aligner factory gets its own new validator factory from ValidatorFactory.
        /// </summary>
        public static BorderOverlapAlignerFactory AlignerFactory() =>
            new BorderOverlapAlignerFactory(ValidatorFactory(), NullLogger<BorderOverlapAligner>.Instance);

        public static StitchManagerFactory ManagerFactory() =>
            new StitchManagerFactory(new InitialPositionCalculatorFactory(NullLogger<Positioning.InitialPositionCalculator>.Instance), NullLogger<StitchManager>.Instance);

        public static MultiPassPositionCalculatorFactory PositionCalculatorFactory() =>
            new MultiPassPositionCalculatorFactory(NullLogger<Positioning.MultiPassPositionCalculator>.Instance);

        public static BrightnessNormalizerFactory NormalizerFactory() =>
            new BrightnessNormalizerFactory(NullLogger<Blending.BrightnessNormalizer>.Instance);

        /// <summary>
        /// The blender factory likewise builds its own new normalizer factory.
        /// </summary>
        public static SimpleBlenderFactory BlenderFactory() =>
            new SimpleBlenderFactory(NormalizerFactory(), NullLogger<Blending.SimpleBlender>.Instance);
    }
}
