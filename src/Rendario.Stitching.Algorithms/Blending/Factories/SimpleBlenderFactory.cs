/*
 * Creates SimpleBlender instances for an optional custom size, reusing the injected brightness
 * normalizer factory and logger. Each blender is built without a tile set, through its
 * size-and-factory constructor.
 */
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;
using System.Drawing;

namespace Rendario.Stitching.Algorithms.Blending.Factories
{
    public class SimpleBlenderFactory
    {
        private readonly BrightnessNormalizerFactory brightnessNormalizerFactory;
        private readonly ILogger<SimpleBlender> logger;

        public SimpleBlenderFactory(BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<SimpleBlender> logger)
        {
            this.brightnessNormalizerFactory = brightnessNormalizerFactory;
            this.logger = logger;
        }

        public SimpleBlender Create(Size? size)
        {
            return new SimpleBlender(size, brightnessNormalizerFactory, logger);
        }
    }
}
