using System.Linq;

namespace Rendario.Stitching.Types
{
    /// <summary>
    ///   Where a neighbouring tile lies as seen from a tile. Names that the code uses for one place share one value.
    /// </summary>
    public enum AdjacentPosition
    {
        None = 0,
        Top, TopSide = Top, Above = Top,
        Bottom, BottomSide = Bottom,
        Left, LeftSide = Left,
        Right, RightSide = Right,
        TopLeft, LeftTop = TopLeft,
        TopRight, RightTop = TopRight,
        BottomLeft, LeftBottom = BottomLeft,
        BottomRight, RightBottom = BottomRight,
        TopLeftCenter,
        TopRightCenter,
        BottomLeftCenter,
        BottomRightCenter,
        /// <summary>The diagonal neighbour that closes the local registration loop of a tile registered to its top and left.</summary>
        LocalLoop
    }

    public static class AdjacentPositionExtensions
    {
        public static bool IsUpwards(this AdjacentPosition position) =>
            position is AdjacentPosition.Top or AdjacentPosition.TopLeft or AdjacentPosition.TopRight
                or AdjacentPosition.TopLeftCenter or AdjacentPosition.TopRightCenter or AdjacentPosition.LocalLoop;

        public static bool IsDownwards(this AdjacentPosition position) =>
            position is AdjacentPosition.Bottom or AdjacentPosition.BottomLeft or AdjacentPosition.BottomRight
                or AdjacentPosition.BottomLeftCenter or AdjacentPosition.BottomRightCenter;

        public static bool IsLeftwards(this AdjacentPosition position) =>
            position is AdjacentPosition.Left or AdjacentPosition.TopLeft or AdjacentPosition.BottomLeft
                or AdjacentPosition.TopLeftCenter or AdjacentPosition.BottomLeftCenter or AdjacentPosition.LocalLoop;

        public static bool IsRightwards(this AdjacentPosition position) =>
            position is AdjacentPosition.Right or AdjacentPosition.TopRight or AdjacentPosition.BottomRight
                or AdjacentPosition.TopRightCenter or AdjacentPosition.BottomRightCenter;

        public static bool IsHorizontalDirection(this AdjacentPosition position) =>
            position is AdjacentPosition.Left or AdjacentPosition.Right;

        public static bool IsVerticalDirection(this AdjacentPosition position) =>
            position is AdjacentPosition.Top or AdjacentPosition.Bottom;

        public static bool IsCornerPosition(this AdjacentPosition position) =>
            position is AdjacentPosition.TopLeft or AdjacentPosition.TopRight or AdjacentPosition.BottomLeft or AdjacentPosition.BottomRight;

        public static AdjacentPosition GetOpposite(this AdjacentPosition position) => position switch
        {
            AdjacentPosition.Top => AdjacentPosition.Bottom,
            AdjacentPosition.Bottom => AdjacentPosition.Top,
            AdjacentPosition.Left => AdjacentPosition.Right,
            AdjacentPosition.Right => AdjacentPosition.Left,
            AdjacentPosition.TopLeft or AdjacentPosition.LocalLoop => AdjacentPosition.BottomRight,
            AdjacentPosition.BottomRight => AdjacentPosition.TopLeft,
            AdjacentPosition.TopRight => AdjacentPosition.BottomLeft,
            AdjacentPosition.BottomLeft => AdjacentPosition.TopRight,
            AdjacentPosition.TopLeftCenter => AdjacentPosition.BottomRightCenter,
            AdjacentPosition.BottomRightCenter => AdjacentPosition.TopLeftCenter,
            AdjacentPosition.TopRightCenter => AdjacentPosition.BottomLeftCenter,
            AdjacentPosition.BottomLeftCenter => AdjacentPosition.TopRightCenter,
            _ => AdjacentPosition.None
        };

        /// <summary>Row and column steps from a tile to its neighbour at the grid position; zero for positions that are no grid neighbour.</summary>
        internal static (int Rows, int Columns) GetGridOffset(this AdjacentPosition position)
        {
            if (position is AdjacentPosition.None or AdjacentPosition.TopLeftCenter or AdjacentPosition.TopRightCenter
                or AdjacentPosition.BottomLeftCenter or AdjacentPosition.BottomRightCenter)
            {
                return (0, 0);
            }
            return (position.IsUpwards() ? -1 : position.IsDownwards() ? 1 : 0,
                    position.IsLeftwards() ? -1 : position.IsRightwards() ? 1 : 0);
        }
    }

    public static class AdjacentPositions
    {
        public static AdjacentPosition[] OrthogonalPositions { get; } =
            { AdjacentPosition.Top, AdjacentPosition.Left, AdjacentPosition.Right, AdjacentPosition.Bottom };

        internal static AdjacentPosition[] GridPositions { get; } =
            { AdjacentPosition.TopLeft, AdjacentPosition.Top, AdjacentPosition.TopRight, AdjacentPosition.Left,
              AdjacentPosition.Right, AdjacentPosition.BottomLeft, AdjacentPosition.Bottom, AdjacentPosition.BottomRight };

        public static object[] ToUntypedParamsArray(AdjacentPosition[] positions) => positions.Cast<object>().ToArray();

        public static AdjacentPosition[] FromUntypedParamsArray(object[] parameters) =>
            parameters.Cast<AdjacentPosition>().ToArray();
    }
}
