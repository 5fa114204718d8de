/*
 * Holds the injected logger and passes it to each new InitialPositionCalculator it builds for a
 * given tile set.
 */
using Rendario.Stitching.Types;

using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Positioning.Factories
{
    public class InitialPositionCalculatorFactory
    {
        private readonly ILogger<InitialPositionCalculator> logger;

        public InitialPositionCalculatorFactory(ILogger<InitialPositionCalculator> logger)
        {
            this.logger = logger;
        }

        public InitialPositionCalculator Create(TileSet tileSet)
        {
            return new InitialPositionCalculator(tileSet, logger);
        }
    }
}
