namespace Rendario.Stitching.Algorithms
{
    /// <summary>
    /// Stitch Manager State
    /// </summary>
    public enum StitchManagerState
    {
        /// <summary>
        /// The idle
        /// </summary>
        Idle,

        /// <summary>
        /// The registering
        /// </summary>
        Registering,

        /// <summary>
        /// The optimizing
        /// </summary>
        Optimizing,

        /// <summary>
        /// The stitching
        /// </summary>
        Stitching,

        /// <summary>
        /// The error
        /// </summary>
        Error
    }
}
