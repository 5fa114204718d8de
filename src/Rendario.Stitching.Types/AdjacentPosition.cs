/*
 * Names where a neighbouring tile lies as seen from a tile, and derives direction tests, opposite
 * positions and row/column steps from those names. GetGridOffset is built on the four direction
 * tests, so a name that counts as upwards and leftwards steps one row up and one column left.
 * TileKey goes the other way: it turns a row/column difference back into a name by searching
 * GridPositions for the matching step. The Center names and None have no grid step, and LocalLoop
 * has the same step as TopLeft, so that reverse search never yields them. Two helpers convert
 * position arrays to and from object arrays.
 */
using System.Linq;

namespace Rendario.Stitching.Types
{
    /// <summary>
    ///   Where a neighbouring tile lies as seen from a tile.
    /// </summary>
    public enum AdjacentPosition
    {
        /// <summary>
        /// None is 0, the enum's default value, so a FirstOrDefault search over positions yields
        /// None when nothing matches.
        /// </summary>
        None = 0,
        Top,
        Bottom,
        Left,
        Right,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        /// <summary>
        /// The four Center names count in the direction tests but are not corners for
        /// IsCornerPosition, and GetGridOffset gives them no grid step.
        /// </summary>
        TopLeftCenter,
        TopRightCenter,
        BottomLeftCenter,
        BottomRightCenter,
        /// <summary>
        ///   The diagonal neighbour that closes the local registration loop of a tile registered to its top and left.
        /// </summary>
        LocalLoop
    }

    /// <summary>
    /// Direction and grid steps of the adjacent positions.
    /// </summary>
    public static class AdjacentPositionExtensions
    {
        /// <summary>
        /// LocalLoop counts as upwards here and as leftwards in IsLeftwards, but never as downwards
        /// or rightwards, which gives it the same direction as TopLeft.
        /// </summary>
        public static bool IsUpwards(this AdjacentPosition position)
        {
            return position == AdjacentPosition.Top || position == AdjacentPosition.TopLeft || position == AdjacentPosition.TopRight
                || position == AdjacentPosition.TopLeftCenter || position == AdjacentPosition.TopRightCenter
                || position == AdjacentPosition.LocalLoop;
        }

        public static bool IsDownwards(this AdjacentPosition position)
        {
            return position == AdjacentPosition.Bottom || position == AdjacentPosition.BottomLeft || position == AdjacentPosition.BottomRight
                || position == AdjacentPosition.BottomLeftCenter || position == AdjacentPosition.BottomRightCenter;
        }

        public static bool IsLeftwards(this AdjacentPosition position)
        {
            return position == AdjacentPosition.Left || position == AdjacentPosition.TopLeft || position == AdjacentPosition.BottomLeft
                || position == AdjacentPosition.TopLeftCenter || position == AdjacentPosition.BottomLeftCenter
                || position == AdjacentPosition.LocalLoop;
        }

        public static bool IsRightwards(this AdjacentPosition position)
        {
            return position == AdjacentPosition.Right || position == AdjacentPosition.TopRight || position == AdjacentPosition.BottomRight
                || position == AdjacentPosition.TopRightCenter || position == AdjacentPosition.BottomRightCenter;
        }

        /// <summary>
        /// Only the two plain side positions count; corners, Center names and LocalLoop are
        /// excluded even though they have a horizontal part.
        /// </summary>
        public static bool IsHorizontalDirection(this AdjacentPosition position)
        {
            return position == AdjacentPosition.Left || position == AdjacentPosition.Right;
        }

        public static bool IsVerticalDirection(this AdjacentPosition position)
        {
            return position == AdjacentPosition.Top || position == AdjacentPosition.Bottom;
        }

        /// <summary>
        /// Only the four plain diagonals count; the Center names and LocalLoop are not corners
        /// here.
        /// </summary>
        public static bool IsCornerPosition(this AdjacentPosition position)
        {
            return position == AdjacentPosition.TopLeft || position == AdjacentPosition.TopRight
                || position == AdjacentPosition.BottomLeft || position == AdjacentPosition.BottomRight;
        }

        public static AdjacentPosition GetOpposite(this AdjacentPosition position)
        {
            switch (position)
            {
                case AdjacentPosition.Top:
                    return AdjacentPosition.Bottom;
                case AdjacentPosition.Bottom:
                    return AdjacentPosition.Top;
                case AdjacentPosition.Left:
                    return AdjacentPosition.Right;
                case AdjacentPosition.Right:
                    return AdjacentPosition.Left;
                case AdjacentPosition.TopLeft:
                // LocalLoop maps to BottomRight, but BottomRight maps back to TopLeft, so applying
                // GetOpposite twice does not return LocalLoop.
                case AdjacentPosition.LocalLoop:
                    return AdjacentPosition.BottomRight;
                case AdjacentPosition.BottomRight:
                    return AdjacentPosition.TopLeft;
                case AdjacentPosition.TopRight:
                    return AdjacentPosition.BottomLeft;
                case AdjacentPosition.BottomLeft:
                    return AdjacentPosition.TopRight;
                case AdjacentPosition.TopLeftCenter:
                    return AdjacentPosition.BottomRightCenter;
                case AdjacentPosition.BottomRightCenter:
                    return AdjacentPosition.TopLeftCenter;
                case AdjacentPosition.TopRightCenter:
                    return AdjacentPosition.BottomLeftCenter;
                case AdjacentPosition.BottomLeftCenter:
                    return AdjacentPosition.TopRightCenter;
                // None, and any value outside the named members, has no opposite.
                default:
                    return AdjacentPosition.None;
            }
        }

        /// <summary>
        ///   Row and column steps from a tile to its neighbour at the grid position; zero for positions that are no grid
        ///   neighbour.
        /// </summary>
        internal static (int Rows, int Columns) GetGridOffset(this AdjacentPosition position)
        {
            // The Center names and None have no grid step and return (0, 0) here.
            if (position == AdjacentPosition.None || position == AdjacentPosition.TopLeftCenter || position == AdjacentPosition.TopRightCenter
                || position == AdjacentPosition.BottomLeftCenter || position == AdjacentPosition.BottomRightCenter)
            {
                return (0, 0);
            }
            // Rows come from the vertical tests and columns from the horizontal ones. TopRight is
            // upwards and rightwards, giving (-1, 1); Bottom gives (1, 0); LocalLoop is upwards
            // and leftwards, giving (-1, -1), the same as TopLeft.
            return (position.IsUpwards() ? -1 : position.IsDownwards() ? 1 : 0,
                    position.IsLeftwards() ? -1 : position.IsRightwards() ? 1 : 0);
        }
    }

    /// <summary>
    /// Sets of adjacent positions.
    /// </summary>
    public static class AdjacentPositions
    {
        /// <summary>
        /// Holds the four side neighbours in the order Top, Left, Right, Bottom.
        /// </summary>
        public static AdjacentPosition[] OrthogonalPositions { get; } =
            { AdjacentPosition.Top, AdjacentPosition.Left, AdjacentPosition.Right, AdjacentPosition.Bottom };

        /// <summary>
        /// Holds the eight neighbours around a tile in row order, and none of the Center names,
        /// None or LocalLoop. Each has its own grid step, so a search by step finds at most one
        /// match.
        /// </summary>
        internal static AdjacentPosition[] GridPositions { get; } =
            { AdjacentPosition.TopLeft, AdjacentPosition.Top, AdjacentPosition.TopRight, AdjacentPosition.Left,
              AdjacentPosition.Right, AdjacentPosition.BottomLeft, AdjacentPosition.Bottom, AdjacentPosition.BottomRight };

        /// <summary>
        /// Cast&lt;object&gt; boxes each value; FromUntypedParamsArray unboxes the elements back,
        /// so the two helpers reverse each other.
        /// </summary>
        public static object[] ToUntypedParamsArray(AdjacentPosition[] positions)
        {
            return positions.Cast<object>().ToArray();
        }

        public static AdjacentPosition[] FromUntypedParamsArray(object[] parameters)
        {
            return parameters.Cast<AdjacentPosition>().ToArray();
        }
    }
}
