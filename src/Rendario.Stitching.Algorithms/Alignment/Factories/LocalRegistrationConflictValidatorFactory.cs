/*
 * Produces LocalRegistrationConflictValidator instances with a fixed preset, each sharing this
 * factory's logger.
 */
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment.Factories
{
    public class LocalRegistrationConflictValidatorFactory
    {
        private readonly ILogger<LocalRegistrationConflictValidator> logger;

        public LocalRegistrationConflictValidatorFactory(ILogger<LocalRegistrationConflictValidator> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The preset excludes manual registrations, looks at all registrations, and sets
        /// CanValidate on and CanInvalidate off; the loop error limits keep the constructor
        /// defaults.
        /// </summary>
        public LocalRegistrationConflictValidator Create()
        {
            return new LocalRegistrationConflictValidator(this.logger)
            {
                ExcludeManualRegistrations = true,
                AnalysesFilter = TileRegistrationFilter.AllRegistrations,
                CanInvalidate = false,
                CanValidate = true,
            };
        }
    }
}
