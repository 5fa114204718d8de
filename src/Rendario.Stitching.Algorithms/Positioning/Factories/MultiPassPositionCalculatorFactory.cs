/*
 * Holds the injected logger and creates MultiPassPositionCalculator instances that share it,
 * either bare or with a tile set and registrations already assigned.
 */
using Microsoft.Extensions.Logging;

using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Positioning.Factories
{
    public class MultiPassPositionCalculatorFactory
    {
        private readonly ILogger<MultiPassPositionCalculator> logger;

        public MultiPassPositionCalculatorFactory(ILogger<MultiPassPositionCalculator> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Leaves TileSet and TileRegistrations for the caller to assign.
        /// </summary>
        public MultiPassPositionCalculator Create()
        {
            return new MultiPassPositionCalculator(logger);
        }

        public MultiPassPositionCalculator Create(TileSet tileSet, TileRegistrationCollection registrations)
        {
            return new MultiPassPositionCalculator(logger) { TileSet = tileSet, TileRegistrations = registrations };
        }
    }
}
