using System.ComponentModel;

namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    /// <summary>
    /// Supported Shift Detectors
    /// </summary>
    public enum SupportedShiftDetectors
    {
        /// <summary>
        /// Cross and phase correlation based, calculated via fft with additional tricks
        /// </summary>
        [Description("Cross and phase correlation based, calculated via fft with additional tricks")]
        EnhancedFftCrossCorrelation,
        /// <summary>
        /// Simple cross correlation based shift detection (using Imaging.RIA)
        /// </summary>
        [Description("Simple cross correlation based shift detection (using Imaging.RIA)")]
        SimpleFftCrossCorrelator,
        /// <summary>
        /// Efficient pyramidial search in spatial domain
        /// </summary>
        [Description("Efficient pyramidial search in spatial domain")]
        PyramidialSearch,
        /// <summary>
        /// Simple pixel by pixel search in spatial domain (very slow)
        /// </summary>
        [Description("Simple pixel by pixel search in spatial domain (very slow)")]
        LinearSearch
    };
}
