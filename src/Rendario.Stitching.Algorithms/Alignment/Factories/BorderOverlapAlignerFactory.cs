/*
 * Builds a BorderOverlapAligner for a given tile set and tile image source. Each new aligner gets
 * the validator factory and logger that this factory received at construction.
 */
using Rendario.Stitching.Types;

using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment.Factories
{
    public class BorderOverlapAlignerFactory
    {
        private readonly BorderOverlapAlignerValidatorFactory validatorFactory;
        private readonly ILogger<BorderOverlapAligner> logger;

        public BorderOverlapAlignerFactory(BorderOverlapAlignerValidatorFactory validatorFactory, ILogger<BorderOverlapAligner> logger)
        {
            this.validatorFactory = validatorFactory;
            this.logger = logger;
        }

        /// <summary>
        /// Every call returns a new aligner, and all of them share the same validator factory and
        /// logger.
        /// </summary>
        public BorderOverlapAligner Create(TileSet tileSet, ITileImageFactory tileImageProvider)
        {
            return new BorderOverlapAligner(tileSet, tileImageProvider, validatorFactory, this.logger);
        }
    }
}
