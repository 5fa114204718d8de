/*
 * Builds BrightnessNormalizer instances for a given tile set and image factory, handing each one
 * the logger this factory received in its constructor.
 */
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Blending.Factories
{
    public class BrightnessNormalizerFactory
    {
        private readonly ILogger<BrightnessNormalizer> logger;

        public BrightnessNormalizerFactory(ILogger<BrightnessNormalizer> logger)
        {
            this.logger = logger;
        }

        public BrightnessNormalizer Create(TileSet tileset, ITileImageFactory tileImageFactory)
        {
            return new BrightnessNormalizer(tileset, tileImageFactory, logger);
        }
    }
}
