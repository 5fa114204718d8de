/*
 * Checks each registration's relative position against maximum shift ratios in x and y and can
 * only reject, since CanValidate is off and CanInvalidate is on. With AutoMaximumShiftEnabled, the
 * ratios are recomputed from the tile set's overlap for every registration. The result depends on
 * whether the neighbor lies horizontally or vertically, and TileMath makes the final comparison
 * using the tile size.
 */
using System.ComponentModel;

using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment
{
    public class ShiftSanityValidator : BaseRegistrationValidator
    {
        public override string DisplayName
        {
            get { return "Maximum Shift Validator"; }
        }

        [Description("If enabled, the maximum allowed shift is automatically determined based on the tile overlap")]
        public bool AutoMaximumShiftEnabled { get; set; }
        
        [Description("Specifies how much the shift may be as with respect to the tile set overlap")]
        public double AutoMaximumShiftOverlapRatio { get; set; }
        
        [Description("The maximum allowed shift in x direction as a ratio of the image size.")]
        public double MaximumShiftRatioX { get; set; }
        
        [Description("The maximum allowed shift in y direction as a ratio of the image size.")]
        public double MaximumShiftRatioY { get; set; }

        public ShiftSanityValidator(ILogger<ShiftSanityValidator> logger) : this(null, null, logger)
        {
        }

        public ShiftSanityValidator(TileSet tileSet, TileRegistrationCollection tileRegistrations, ILogger<ShiftSanityValidator> logger) :
            base(tileSet, tileRegistrations, logger)
        {
            this.AutoMaximumShiftEnabled = true;
            this.AutoMaximumShiftOverlapRatio = 1.0d;
            this.MaximumShiftRatioX = 0.2;
            this.MaximumShiftRatioY = 0.2;
            
            this.CanValidate = false;
            this.CanInvalidate = true;
        }

        /// <summary>
        /// Needs TileSet assigned, since it reads TileSet.TileSize and, in auto mode, the overlaps;
        /// the logger-only constructor leaves it null.
        /// </summary>
        protected override bool IsRegistrationValid(TileRegistration registration)
        {
            var direction = registration.Tile.GetPositioningOfNeighbor(registration.ReferenceTile);
            if (this.AutoMaximumShiftEnabled)
            {
                this.AutoSetMaxShiftRatios(direction);
            }

            return TileMath.IsRelativePositionWithinOverlapLimits(registration.RelativePosition, direction,
               this.TileSet.TileSize, this.MaximumShiftRatioX, this.MaximumShiftRatioY);
        }

        /// <summary>
        /// Overwrites the public MaximumShiftRatioX and MaximumShiftRatioY on each call, so
        /// hand-set values only take effect with auto mode off. The axis along the seam gets three
        /// times the overlap. Example: ratio 1.0, OverlapX and OverlapY 0.1 and a horizontal
        /// neighbor give X 0.1 and Y 0.3.
        /// </summary>
        private void AutoSetMaxShiftRatios(AdjacentPosition registrationDirection)
        {
            double xMaxRatio = this.AutoMaximumShiftOverlapRatio;
            double yMaxRatio = this.AutoMaximumShiftOverlapRatio;

            if (registrationDirection.IsVerticalDirection()) { xMaxRatio *= 3.0d; }
            if (registrationDirection.IsHorizontalDirection()) { yMaxRatio *= 3.0d; }

            this.MaximumShiftRatioX = xMaxRatio*this.TileSet.OverlapX;
            this.MaximumShiftRatioY = yMaxRatio*this.TileSet.OverlapY;
        }
    }
}
