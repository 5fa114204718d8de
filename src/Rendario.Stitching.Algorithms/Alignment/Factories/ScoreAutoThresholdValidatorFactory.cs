using Rendario.Stitching.Algorithms.Alignment.Factories;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment.Factories
{
    /// <summary>
    /// Score auto threshold validator factory class
    /// </summary>
    public class ScoreAutoThresholdValidatorFactory
    {
        /// <summary>
        /// Every validator this factory creates shares this logger.
        /// </summary>
        private readonly ILogger<ScoreAutoThresholdValidator> logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScoreAutoThresholdValidatorFactory" /> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public ScoreAutoThresholdValidatorFactory(ILogger<ScoreAutoThresholdValidator> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Creates the specified threshold horizontal.
        /// </summary>
        /// <param name="thresholdHorizontal">The threshold horizontal.</param>
        /// <param name="thresholdVertical">The threshold vertical.</param>
        /// <returns>ScoreAutoThresholdValidator.</returns>
        public ScoreAutoThresholdValidator Create(double thresholdHorizontal, double thresholdVertical)
        {
            // Analyses every registration regardless of its validity flag, may both validate and
            // invalidate, and skips manual registrations. Auto thresholding is off, so the
            // caller's horizontal and vertical thresholds are the ones set. The remaining
            // auto-threshold settings still get fixed values.
            ScoreAutoThresholdValidator validator = new ScoreAutoThresholdValidator(logger)
            {
                AnalysesFilter = TileRegistrationFilter.AllRegistrations,
                CanInvalidate = true,
                CanValidate = true,
                ExcludeManualRegistrations = true,
                ThresholdHorizontal = thresholdHorizontal,
                ThresholdVertical = thresholdVertical,
                AutoThresholdEnabled = false,
                AutoThresholdExcludeInvalidRegistrations = false,
                AutoThresholdLeadingIndicator = ScoreAutoThresholdValidator.ThresholdingBasis.AverageAndMaximum,
                AutoThresholdLeadingIndicatorScaler = 1.0
            };

            return validator;
        }
    }
}
