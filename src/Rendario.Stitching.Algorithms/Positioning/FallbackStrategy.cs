namespace Rendario.Stitching.Algorithms.Positioning
{
    /// <summary>
    /// Strategies to use when local and global alignments disagree
    /// </summary>
    public enum FallbackStrategy
    {
        /// <summary>
        /// Take average of local and global alignments; may be off but more continuous
        /// </summary>
        Balanced,
        /// <summary>
        /// Use the local alignment; may provide discontinuities but is more accurate
        /// </summary>
        FavorLocalAlignment,
        /// <summary>
        /// Use the global alignment; may provide poor alignments locally but is more continuous
        /// </summary>
        FavorTheoreticalAlignment
    }
}
