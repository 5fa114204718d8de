namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    /// <summary>
    /// Score methods for use in proximity to potential match vectors
    /// </summary>
    public enum ScoringMethod
    {
        /// <summary>
        /// The image difference
        /// </summary>
        ImageDifference,
        /// <summary>
        /// The quality of match
        /// </summary>
        QualityOfMatch,
        /// <summary>
        /// The mutual information
        /// </summary>
        MutualInformation
    }
}
