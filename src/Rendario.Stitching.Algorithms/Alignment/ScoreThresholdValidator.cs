/*
 * Applies one fixed minimum score to every registration it evaluates, with no split by direction
 * and no adaptation; it may both validate and invalidate.
 */
using System.ComponentModel;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment
{
    public class ScoreThresholdValidator : BaseRegistrationValidator
    {
        /// <summary>
        /// Used as the initial RegistrationMinimumScore by the constructor.
        /// </summary>
        public const double DefaultRegistrationMinimumScore = 0.50;

        public override string DisplayName
        {
            get { return "Score Threshold Validator"; }
        }

        [Category("Tuning")]
        [Description("The minimum score that is still considered valid in registration process")]
        public double RegistrationMinimumScore { get; set; }

        public ScoreThresholdValidator(ILogger<ScoreThresholdValidator> logger) : this(null, null, logger)
        {
        }

        public ScoreThresholdValidator(TileSet tileSet, TileRegistrationCollection tileRegistrations, ILogger<ScoreThresholdValidator> logger)
            : base(tileSet, tileRegistrations, logger)
        {
            this.RegistrationMinimumScore = DefaultRegistrationMinimumScore;
            this.CanValidate = true;
            this.CanInvalidate = true;
        }

        /// <summary>
        /// The bound is inclusive: with the default 0.50, a score of 0.50 is valid and 0.49 is not.
        /// </summary>
        protected override bool IsRegistrationValid(TileRegistration registration)
        {
            if (registration.Score < this.RegistrationMinimumScore) { return false; }
            return true;
        }
    }
}
