/*
 * Creates EnhancedGradualBlender instances for an optional size. It passes along the brightness
 * normalizer factory and logger it was constructed with, so callers supply only the size, which
 * may be null.
 */
using Microsoft.Extensions.Logging;
using System.Drawing;

namespace Rendario.Stitching.Algorithms.Blending.Factories
{
    public class EnhancedGradualBlenderFactory
    {
        private readonly BrightnessNormalizerFactory brightnessNormalizerFactory;
        private readonly ILogger<EnhancedGradualBlender> logger;

        public EnhancedGradualBlenderFactory(BrightnessNormalizerFactory brightnessNormalizerFactory, ILogger<EnhancedGradualBlender> logger)
        {
            this.brightnessNormalizerFactory = brightnessNormalizerFactory;
            this.logger = logger;
        }

        public EnhancedGradualBlender Create(Size? size)
        {
            return new EnhancedGradualBlender(size, brightnessNormalizerFactory, logger);
        }
    }
}
