using System;
using System.Drawing;
using System.Linq;
using Rendario.Imaging;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// Row and column of a tile in its tile set.
    /// </summary>
    public readonly struct TileKey : IEquatable<TileKey>
    {
        public TileKey(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public int Row { get; }

        public int Column { get; }

        public AdjacentPosition GetPositioningOfNeighbor(TileKey neighbor)
        {
            var offset = (neighbor.Row - Row, neighbor.Column - Column);
            return AdjacentPositions.GridPositions.FirstOrDefault(position => position.GetGridOffset() == offset);
        }

        public bool Equals(TileKey other)
        {
            return Row == other.Row && Column == other.Column;
        }

        public override bool Equals(object obj)
        {
            return obj is TileKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Row * 397 ^ Column;
        }

        public static bool operator ==(TileKey left, TileKey right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(TileKey left, TileKey right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return $"[{Row},{Column}]";
        }
    }

    /// <summary>
    /// How the position a tile is stitched at was found.
    /// </summary>
    public enum TilePositioningMethod
    {
        Undefined,
        Unaligned,
        Calculated,
        Manual,
        Aligned
    }

    /// <summary>
    /// The positions of a tile on the montage: nominal (unaligned), calculated and manual, and which of them counts.
    /// </summary>
    public class TilePositioningDetails
    {
        private PointF unalignedPosition;

        public PointF UnalignedPosition
        {
            get { return unalignedPosition; }
            set
            {
                unalignedPosition = value;
                HasPosition = true;
            }
        }

        public PointF CalculatedPosition { get; private set; }

        public PointF ManualPosition { get; set; }

        public TilePositioningMethod PositioningMethod { get; set; }

        /// <summary>
        /// The position the tile is stitched at: the manual or calculated one where that method is chosen, else the
        /// unaligned one.
        /// </summary>
        public PointF AlignedPosition
        {
            get
            {
                switch (PositioningMethod)
                {
                    case TilePositioningMethod.Manual:
                        return ManualPosition;
                    case TilePositioningMethod.Calculated:
                        return CalculatedPosition;
                    default:
                        return UnalignedPosition;
                }
            }
        }

        public bool HasPosition { get; private set; }

        public bool IsValidPosition { get; set; }

        public bool IsPinnedPosition { get; set; }

        public bool RequiresManualCorrection { get; set; }

        public double Error { get; set; }

        /// <summary>
        /// Sets the calculated position and makes it the one the tile is stitched at.
        /// </summary>
        /// <param name="position">The calculated position.</param>
        /// <param name="isValid">true where the position follows from valid registrations, false for a fallback estimate.</param>
        public void SetToCalculated(PointF position, bool isValid)
        {
            CalculatedPosition = position;
            PositioningMethod = TilePositioningMethod.Calculated;
            IsValidPosition = isValid;
            HasPosition = true;
        }
    }

    /// <summary>
    /// One tile of a tile set: its place in the grid, its image and its positions.
    /// </summary>
    public class Tile
    {
        public Tile(int row, int column, Size imageSize)
        {
            TileKey = new TileKey(row, column);
            ImageSize = imageSize;
        }

        public Tile(int row, int column, RawImage image)
            : this(row, column, image.Size)
        {
            Image = image;
        }

        public TileKey TileKey { get; }

        public int Row
        {
            get { return TileKey.Row; }
        }

        public int Column
        {
            get { return TileKey.Column; }
        }

        public RawImage Image { get; }

        public Size ImageSize { get; }

        public TilePositioningDetails PositioningDetails { get; } = new TilePositioningDetails();

        public PointF Position
        {
            get { return PositioningDetails.AlignedPosition; }
        }

        public bool HasPosition
        {
            get { return PositioningDetails.HasPosition; }
        }

        public AdjacentPosition GetPositioningOfNeighbor(Tile neighbor)
        {
            return TileKey.GetPositioningOfNeighbor(neighbor.TileKey);
        }

        public override string ToString()
        {
            return $"Tile{TileKey}";
        }
    }
}
