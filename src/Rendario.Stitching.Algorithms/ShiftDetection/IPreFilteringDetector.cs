using System.ComponentModel;

namespace Rendario.Stitching.Algorithms.ShiftDetection
{
    /// <summary>
    /// Interface for Detectors that support image pre-filtering
    /// </summary>
    public interface IPreFilteringDetector
    {
        /// <summary>
        /// Gets or sets a value indicating whether [enable noise suppression].
        /// </summary>
        /// <value><c>true</c> if [enable noise suppression]; otherwise, <c>false</c>.</value>
        [Category("Filtering"), 
            Description("Switch to suppress noise which may improve robustness at cost of accuracy (order of a pixel)")]
        bool EnableNoiseSuppression { get; set; }

        /// <summary>
        /// Gets or sets the noise suprresion sigma.
        /// </summary>
        /// <value>The noise suprresion sigma.</value>
        [Category("Filtering"),
            Description("Strength of noise suprresion if enabled; this is actually the sigma in pixels of the Gaussian used for smoothing")]
        double NoiseSuppresionSigma { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [enable edge enhancement].
        /// </summary>
        /// <value><c>true</c> if [enable edge enhancement]; otherwise, <c>false</c>.</value>
        [Category("Filtering"),
            Description("Switch for enhancing edges which may improve results at cost of speed")]
        bool EnableEdgeEnhancement { get; set; }

        /// <summary>
        /// Gets or sets the edge enhancement smoothing sigma.
        /// </summary>
        /// <value>The edge enhancement smoothing sigma.</value>
        [Category("Filtering"),
            Description("Strength of the smoothing (in pixels) when enhancing edges if enabled; this is actually the sigma in pixels of the Gaussian Derivative that is used to enhance the edges")]
        double EdgeEnhancementSmoothingSigma { get; set; }
    }
}
