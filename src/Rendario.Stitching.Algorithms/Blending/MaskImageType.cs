using System;

namespace Rendario.Stitching.Algorithms.Blending
{
    /// <summary>
    /// Mask Image Type enumeration
    /// </summary>
    public enum MaskImageType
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
