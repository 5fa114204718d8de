/*
 * Assembles a BorderOverlapAlignerValidator from three per-validator factories and a logger, all
 * received once through the constructor. The three factories cover score auto-thresholding, local
 * registration conflicts and shift sanity. Create can be called repeatedly; each call yields a new
 * validator, but every validator receives the same factory instances.
 */
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment.Factories
{
    public class BorderOverlapAlignerValidatorFactory
    {
        private readonly LocalRegistrationConflictValidatorFactory localRegistrationConflictValidatorFactory;
        private readonly ScoreAutoThresholdValidatorFactory scoreAutoThresholdValidatorFactory;
        private readonly ShiftSanityValidatorFactory shiftSanityValidatorFactory;
        private readonly ILogger<BorderOverlapAlignerValidator> logger;

        public BorderOverlapAlignerValidatorFactory(ScoreAutoThresholdValidatorFactory scoreAutoThresholdValidatorFactory,
                                                    LocalRegistrationConflictValidatorFactory localRegistrationConflictValidatorFactory,
                                                    ShiftSanityValidatorFactory shiftSanityValidatorFactory,
                                                    ILogger<BorderOverlapAlignerValidator> logger)
        {
            this.scoreAutoThresholdValidatorFactory = scoreAutoThresholdValidatorFactory;
            this.localRegistrationConflictValidatorFactory = localRegistrationConflictValidatorFactory;
            this.shiftSanityValidatorFactory = shiftSanityValidatorFactory;
            this.logger = logger;
        }

        /// <summary>
        /// The validator constructor takes the logger first, then the factories in score, conflict,
        /// shift order, which differs from the order in this factory's own constructor.
        /// </summary>
        public BorderOverlapAlignerValidator Create()
        {
            return new BorderOverlapAlignerValidator(this.logger, this.scoreAutoThresholdValidatorFactory,
                                                     this.localRegistrationConflictValidatorFactory, this.shiftSanityValidatorFactory);
        }
    }
}
