/*
 * Builds StitchManager instances that share the injected initial position calculator factory and
 * logger.
 */
using Rendario.Stitching.Algorithms.Positioning.Factories;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms
{
   public class StitchManagerFactory
   {
      private readonly InitialPositionCalculatorFactory initialPositionCalculatorFactory;
      private readonly ILogger<StitchManager> logger;

      public StitchManagerFactory(InitialPositionCalculatorFactory initialPositionCalculatorFactory, ILogger<StitchManager> logger)
      {
         this.initialPositionCalculatorFactory = initialPositionCalculatorFactory;
         this.logger = logger;
      }

      /// <summary>
      /// Each call returns a separate manager with its own state and registrations; its workers
      /// still have to be assigned.
      /// </summary>
      public StitchManager Create()
      {
         return new StitchManager(initialPositionCalculatorFactory, logger);
      }
   }
}
