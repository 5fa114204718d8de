/*
 * Checks registrations for consistency around closed loops of four tiles. For a tile it picks a
 * 2x2 block of neighbors and looks up the four registrations leading from each tile of the block
 * to the next and back to the start. It adds up their relative positions and compares the sum per
 * axis with a limit given either in pixels or as a percentage of the tile's image size. The
 * resulting verdict is offered to each of the four registrations through the inherited update
 * methods.
 */
using System;
using System.Collections.Generic;


using System.Drawing;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment
{
    public class LocalRegistrationConflictValidator : BaseRegistrationValidator
    {
        /// <summary>
        /// Selects which limit applies: MaximumLoopErrorInPixels as one absolute value for both
        /// axes, or MaximumLoopErrorInPercent of the tile's image width and height.
        /// </summary>
        public enum MaximumLoopErrorSpecificationType
        {
            Pixels,
            Percentage
        }

        private const string Name = "Registration-Conflict Validator";
        private const string ValidationMessage = "Validated by Registration-Conflict Validator; ";

        #region Configuration

        public double MaximumLoopErrorInPixels { get; set; }
        /// <summary>
        /// A percentage, not a fraction: the default 0.5 allows 0.5 % of the image size, e.g. 5.12
        /// pixels on a 1024-pixel-wide image.
        /// </summary>
        public double MaximumLoopErrorInPercent { get; set; }
        public MaximumLoopErrorSpecificationType MaximumLoopErrorSpecification { get; set; }


        #endregion

        public override string DisplayName
        {
            get { return Name; }
        }

        public LocalRegistrationConflictValidator(ILogger<LocalRegistrationConflictValidator> logger) : this(null, null, logger) { }
        /// <summary>
        /// Defaults to the percentage limit; the 4-pixel limit only applies after
        /// MaximumLoopErrorSpecification is switched to Pixels.
        /// </summary>
        public LocalRegistrationConflictValidator(TileSet tileSet, TileRegistrationCollection registrations, ILogger<LocalRegistrationConflictValidator> logger) : base(tileSet, registrations, logger)
        {
            this.CanInvalidate = false;
            this.CanValidate = true;

            this.MaximumLoopErrorSpecification = MaximumLoopErrorSpecificationType.Percentage;
            this.MaximumLoopErrorInPercent = .5;
            this.MaximumLoopErrorInPixels = 4;
        }

        /// <summary>
        /// Returns true in every case, whether or not a loop was found. A tile is skipped when
        /// ShouldEvaluateTile rejects it or when fewer than four loop registrations exist.
        /// Otherwise the one loop verdict is passed to each registration that passes both
        /// ShouldEvaluateRegistration and ShouldUpdateRegistration, so a single inconsistent
        /// registration gives the same verdict to all four.
        /// </summary>
        protected override bool CheckForRegistrationIssues(Tile tile, NeighborRegistrationCollection registrations)
        {
            if (ShouldEvaluateTile(tile))
            {
                var clockwiseRegistrations = GetClockwiseRegistrations(tile);
                if (HasRequiredRegistrationsForLoop(clockwiseRegistrations))
                {
                    var loopError = GetLoopError(clockwiseRegistrations);
                    var isLoopValid = IsLoopErrorSmallEnough(loopError, tile);
                    foreach (TileRegistration registration in clockwiseRegistrations)
                    {
                        if (this.ShouldEvaluateRegistration(registration) && ShouldUpdateRegistration(registration, isLoopValid))
                        {
                            UpdateRegistration(registration, isLoopValid);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Validity is decided per loop in CheckForRegistrationIssues, so this per-registration
        /// check throws if reached.
        /// </summary>
        protected override bool IsRegistrationValid(TileRegistration registration)
        {
            throw new InvalidOperationException("This one should not be called");
        }

        /// <summary>
        /// Pairs consecutive tiles of the loop, including the last back to the first (3 to 0), and
        /// looks up the registration for each pair. A pair without a registration is left out, so a
        /// short list means the loop cannot be closed.
        /// </summary>
        private List<TileRegistration> GetClockwiseRegistrations(Tile tile)
        {
            var result = new List<TileRegistration>();

            var clockwiseTiles = GetClockwiseTiles(tile);
            if (clockwiseTiles.Count == 4)
            {
                for (int tileIndex = 0; tileIndex <= 3; tileIndex++)
                {
                    int sourceTileIndex = tileIndex;
                    int destTileIndex = tileIndex + 1;
                    if (tileIndex == 3) { destTileIndex = 0; }
                    TileRegistration registrationToAdd = null;
                    if (TileRegistrations.TryGetRegistration(clockwiseTiles[sourceTileIndex].TileKey, clockwiseTiles[destTileIndex].TileKey, out registrationToAdd))
                    {
                        result.Add(registrationToAdd);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the tile followed by three neighbors that form a 2x2 block with it. It tries the
        /// block to the right, then below, then to the left, then above, and takes the first block
        /// in which all three neighbors exist.
        /// </summary>
        private List<Tile> GetClockwiseTiles(Tile tile)
        {
            var result = new List<Tile>();
            result.Add(tile);

            Tile topRight = TileSet.TryGetNeighbor(tile, AdjacentPosition.Right);
            Tile right = TileSet.TryGetNeighbor(tile, AdjacentPosition.BottomRight);
            Tile bottom = TileSet.TryGetNeighbor(tile, AdjacentPosition.Bottom);

            // if any of the 3 tiles to the right are missing, try the tiles on the bottom
            if (topRight == null || right == null || bottom == null)
            {
                topRight = TileSet.TryGetNeighbor(tile, AdjacentPosition.Bottom);
                right = TileSet.TryGetNeighbor(tile, AdjacentPosition.BottomLeft);
                bottom = TileSet.TryGetNeighbor(tile, AdjacentPosition.Left);
            }

            // if any of the 3 tiles to the bottom are missing, try the tiles on the left
            if (topRight == null || right == null || bottom == null)
            {
                topRight = TileSet.TryGetNeighbor(tile, AdjacentPosition.Left);
                right = TileSet.TryGetNeighbor(tile, AdjacentPosition.TopLeft);
                bottom = TileSet.TryGetNeighbor(tile, AdjacentPosition.Top);
            }

            // if any of the 3 tiles to the left are missing, try the tiles on the top
            if (topRight == null || right == null || bottom == null)
            {
                topRight = TileSet.TryGetNeighbor(tile, AdjacentPosition.Top);
                right = TileSet.TryGetNeighbor(tile, AdjacentPosition.TopRight);
                bottom = TileSet.TryGetNeighbor(tile, AdjacentPosition.Right);
            }

            // add the remaining tiles
            if (bottom != null) { result.Add(bottom); }
            if (right != null) { result.Add(right); }
            if (topRight != null) { result.Add(topRight); }
            return result;
        }

        private static bool HasRequiredRegistrationsForLoop(List<TileRegistration> clockwiseRegistrations)
        {
            return clockwiseRegistrations.Count == 4;
        }

        /// <summary>
        /// The registrations come in loop order, so if each relative position is the offset from
        /// one tile to the next, a consistent loop sums to (0, 0). Example: (1000, 2), (3, 800),
        /// (-998, 1) and (-2, -801) sum to (3, 2).
        /// </summary>
        private static PointF GetLoopError(List<TileRegistration> clockwiseRegistrations)
        {
            PointF result = PointF.Empty;

            foreach (TileRegistration registration in clockwiseRegistrations)
            {
                result.X+=registration.RelativePosition.X;
                result.Y+=registration.RelativePosition.Y;
            }
            return result;
        }


        /// <summary>
        /// Both axes must pass, and the bounds are inclusive. Continuing the example with the
        /// default 0.5 % on a 2048x1536 image, the limits are 10.24 and 7.68, so an error of (3, 2)
        /// is small enough.
        /// </summary>
        private bool IsLoopErrorSmallEnough(PointF loopError, Tile tile)
        {
            var maxErrorX = GetMaxLoopErrorX(tile);
            var maxErrorY = GetMaxLoopErrorY(tile);

            return Math.Abs(loopError.X) <= maxErrorX &&
                   Math.Abs(loopError.Y) <= maxErrorY;
        }

        /// <summary>
        /// Uses the evaluated tile's own image height, so the limit follows that tile's size.
        /// </summary>
        private double GetMaxLoopErrorY(Tile tile)
        {
            if (MaximumLoopErrorSpecification == MaximumLoopErrorSpecificationType.Percentage)
            {
                return 1.0d * tile.ImageSize.Height * this.MaximumLoopErrorInPercent / 100.0d;
            }
            else
            {
                return this.MaximumLoopErrorInPixels;
            }
        }

        private double GetMaxLoopErrorX(Tile tile)
        {
            if (MaximumLoopErrorSpecification == MaximumLoopErrorSpecificationType.Percentage)
            {
                return 1.0d * tile.ImageSize.Width * this.MaximumLoopErrorInPercent / 100.0d;
            }
            else
            {
                return this.MaximumLoopErrorInPixels;
            }
        }
    }
}
