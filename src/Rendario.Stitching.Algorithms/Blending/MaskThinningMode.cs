using System;

namespace Rendario.Stitching.Algorithms.Blending
{
    /// <summary>
    /// Mask Thinning Mode Enum
    /// </summary>
    public enum MaskThinningMode
    {
        /// <summary>
        /// The fixed size
        /// </summary>
        FixedSize,
        /// <summary>
        /// The half way thinning
        /// </summary>
        HalfWayThinning,
        /// <summary>
        /// The fixed size lower limit
        /// </summary>
        FixedSizeLowerLimit
    }
}
