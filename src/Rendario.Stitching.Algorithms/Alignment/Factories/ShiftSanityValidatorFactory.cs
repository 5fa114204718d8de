using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment.Factories
{
    /// <summary>
    /// Shift Sanity Validator Factory class
    /// </summary>
    public class ShiftSanityValidatorFactory
    {
        private readonly ILogger<ShiftSanityValidator> logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="ShiftSanityValidatorFactory" /> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public ShiftSanityValidatorFactory(ILogger<ShiftSanityValidator> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Creates a shift sanity validator with the specified auto maximum shift overlap ratio.
        /// </summary>
        /// <param name="autoMaximumShiftOverlapRatio">The auto maximum shift overlap ratio.</param>
        /// <returns>ShiftSanityValidator.</returns>
        public ShiftSanityValidator Create(double autoMaximumShiftOverlapRatio)
        {
            // Only registrations currently flagged valid are analysed, and manual ones are
            // skipped. CanInvalidate is true and CanValidate false, so this validator is set up to
            // withdraw validity, not grant it. Auto maximum shift is on, driven by the caller's
            // overlap ratio.
            ShiftSanityValidator validator = new ShiftSanityValidator(logger)
            {
                AutoMaximumShiftEnabled = true,
                AutoMaximumShiftOverlapRatio = autoMaximumShiftOverlapRatio,
                ExcludeManualRegistrations = true,
                AnalysesFilter = TileRegistrationFilter.ValidRegistrationsOnly,
                CanInvalidate = true,
                CanValidate = false
            };
            
            return validator;
        }
    }
}
