using System;

namespace Rendario.Stitching.Algorithms.Blending
{
    /// <summary>
    /// Mask Type Enum
    /// </summary>
    public enum MaskType
    {
        /// <summary>
        /// The binary
        /// </summary>
        Binary,
        /// <summary>
        /// The byte
        /// </summary>
        Byte,
        /// <summary>
        /// The int16
        /// </summary>
        Int16,
        /// <summary>
        /// The float
        /// </summary>
        Float
    }
}
