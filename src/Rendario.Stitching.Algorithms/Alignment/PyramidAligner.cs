/*
 * Configures the border overlap aligner with its own display name and two defaults: an
 * image-to-tileset overlap ratio of 1.0 and shift detection by pyramidal search.
 */
using System.ComponentModel;
using Rendario.Stitching.Algorithms.Alignment.Factories;
using Rendario.Stitching.Algorithms.ShiftDetection;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment
{
    public class PyramidAligner : BorderOverlapAligner

    {
        [Browsable(true)]
        public override string DisplayName => "Pyramid Aligner";

        public PyramidAligner(BorderOverlapAlignerValidatorFactory overlapAlignerValidatorFactory, ILogger<PyramidAligner> logger)
            : base(overlapAlignerValidatorFactory, logger)
        {
            this.SetDefaults();
        }


        public PyramidAligner(TileSet tileSet, ITileImageFactory tileImageProvider, BorderOverlapAlignerValidatorFactory overlapAlignerValidatorFactory, ILogger<PyramidAligner> logger)
            : base(tileSet, tileImageProvider, overlapAlignerValidatorFactory, logger)
        {
            this.SetDefaults();
        }

        /// <summary>
        /// Both constructors call this after the base constructor has run, so these values replace
        /// whatever the base set; callers can still change them afterwards.
        /// </summary>
        private void SetDefaults()
        {
            this.ImageOverlapToTilesetOverlapRatio = 1.0d;
            this.ShiftDetectionMethod = SupportedShiftDetectors.PyramidialSearch;
        }
    }


}
