namespace Rendario.Stitching.Algorithms.Blending
{
    /// <summary>
    /// Mask Direction enumeration
    /// </summary>
    public enum MaskDirection
    {
        /// <summary>
        /// The horizontal
        /// </summary>
        Horizontal,
        /// <summary>
        /// The vertical
        /// </summary>
        Vertical
    }
}
