/*
 * Keeps the tiles of a grid montage in a collection ordered by row, then column, and answers
 * neighbour, row and column queries on it. TileSet fixes the grid size and builds the
 * TileCollection whose index range bounds every later Add. A neighbour lookup turns an
 * AdjacentPosition into a row and column offset and finds the tile at that key, giving null where
 * none is present. The collection also hands out fresh iterators that walk its tiles row by row or
 * column by column, forwards or backwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Stitching.Types.TileSetIterators;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// A grid of Rows x Columns tiles of one size whose neighbours overlap by the fractions OverlapX and OverlapY;
    /// sparse where tiles are missing.
    /// </summary>
    public class TileSet
    {
        public TileSet(int rows, int columns, Size tileSize, double overlapX, double overlapY)
        {
            Rows = rows;
            Columns = columns;
            TileSize = tileSize;
            OverlapX = overlapX;
            OverlapY = overlapY;
            // Indices are 0-based and inclusive at both ends, so a 3 x 4 set accepts rows 0..2 and
            // columns 0..3, and Add rejects anything else.
            Tiles = new TileCollection(0, 0, rows - 1, columns - 1);
        }

        public int Rows { get; }
        public int Columns { get; }
        public Size TileSize { get; }
        public double OverlapX { get; }
        public double OverlapY { get; }
        public TileCollection Tiles { get; }

        public int Count
        {
            get { return Tiles.Count; }
        }

        public int MaximumCount
        {
            get { return Rows * Columns; }
        }

        public bool IsSparse
        {
            // Count can't exceed MaximumCount, because Add refuses out-of-range and duplicate
            // keys. A 3 x 4 set holding 11 tiles is sparse.
            get { return Count < MaximumCount; }
        }

        public bool HasUniformTileSizes
        {
            // Compares each tile's own ImageSize with the set's TileSize. An empty set gives true.
            get { return Tiles.All(tile => tile.ImageSize == TileSize); }
        }

        public Tile TryGetNeighbor(Tile tile, AdjacentPosition position)
        {
            var (rows, columns) = position.GetGridOffset();
            // A zero offset would find the tile itself, so it counts as no neighbour.
            if (rows == 0 && columns == 0)
            {
                return null;
            }
            // For example, tile [2,3] with offset (-1, 0) looks up [1,3]. Keys off the grid, or
            // tiles that are missing, make Find return null.
            return Tiles.Find(new TileKey(tile.Row + rows, tile.Column + columns));
        }

        public Tile GetNeighbor(Tile tile, AdjacentPosition position)
        {
            Tile neighbor = TryGetNeighbor(tile, position);
            if (neighbor == null)
            {
                throw new ArgumentException($"{tile} has no neighbor at {position}");
            }
            return neighbor;
        }

        public bool HasNeighbor(Tile tile, AdjacentPosition position)
        {
            return TryGetNeighbor(tile, position) != null;
        }

        public NeighborTileCollection GetNeighbors(Tile tile, params AdjacentPosition[] positions)
        {
            // Only neighbours that exist are added, so the result may hold fewer entries than the
            // positions asked for.
            var neighbors = new NeighborTileCollection(tile);
            foreach (var position in positions)
            {
                Tile neighbor = TryGetNeighbor(tile, position);
                if (neighbor != null)
                {
                    neighbors.Add(position, neighbor);
                }
            }
            return neighbors;
        }

        public NeighborTileCollection GetAllNeighbors(Tile tile)
        {
            return GetNeighbors(tile, AdjacentPositions.GridPositions);
        }

        public IEnumerable<Tile> GetRow(int rowIndex)
        {
            // Scans every tile lazily in row-then-column order, so the cost grows with the whole
            // set and not with the row.
            return Tiles.Where(tile => tile.Row == rowIndex);
        }

        public IEnumerable<Tile> GetColumn(int columnIndex)
        {
            return Tiles.Where(tile => tile.Column == columnIndex);
        }
    }

    /// <summary>
    /// The tiles present within a range of rows and columns; enumerates row by row.
    /// </summary>
    public class TileCollection : IEnumerable<Tile>
    {
        /// <summary>
        /// TileKey has no ordering of its own, so this comparer sorts by row, then column.
        /// Enumeration, FirstTile and the row-by-row iterator all rely on that order.
        /// </summary>
        private readonly SortedDictionary<TileKey, Tile> tiles =
            new SortedDictionary<TileKey, Tile>(Comparer<TileKey>.Create((a, b) => a.Row != b.Row ? a.Row.CompareTo(b.Row) : a.Column.CompareTo(b.Column)));

        private readonly int maximumRowIndex;
        private readonly int maximumColumnIndex;

        public TileCollection(int minRowIndex, int minColumnIndex, int maxRowIndex, int maxColumnIndex)
        {
            MinimumRowIndex = minRowIndex;
            MinimumColumnIndex = minColumnIndex;
            maximumRowIndex = maxRowIndex;
            maximumColumnIndex = maxColumnIndex;
        }

        public int MinimumRowIndex { get; }
        public int MinimumColumnIndex { get; }

        public int Count
        {
            get { return tiles.Count; }
        }

        public Tile FirstTile
        {
            get { return tiles.Values.FirstOrDefault(); }
        }

        public void Add(Tile tile)
        {
            // The bounds are inclusive. A key that is already present makes the SortedDictionary
            // Add throw ArgumentException.
            if (tile.Row < MinimumRowIndex || tile.Row > maximumRowIndex || tile.Column < MinimumColumnIndex || tile.Column > maximumColumnIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(tile), $"{tile} lies outside rows {MinimumRowIndex}..{maximumRowIndex}, columns {MinimumColumnIndex}..{maximumColumnIndex}");
            }
            tiles.Add(tile.TileKey, tile);
        }

        public void AddRange(IEnumerable<Tile> tilesToAdd)
        {
            // Copies the input first, so a lazy query over this same collection is fully read
            // before the collection is modified. A failing tile leaves the tiles before it added.
            foreach (var tile in tilesToAdd.ToList())
            {
                Add(tile);
            }
        }

        public bool HasTileAt(TileKey key)
        {
            return tiles.ContainsKey(key);
        }

        internal Tile Find(TileKey key)
        {
            Tile tile;
            // TryGetValue leaves tile null when the key is absent.
            tiles.TryGetValue(key, out tile);
            return tile;
        }

        public TileSetIterator GetRowByRowIterator()
        {
            // Each call makes a new iterator with its own position state.
            return new RowByRowTileSetIterator(this, false);
        }

        public TileSetIterator GetRowByRowIteratorReversed()
        {
            return new RowByRowTileSetIterator(this, true);
        }

        public TileSetIterator GetColumnByColumnIterator()
        {
            return new ColumnByColumnTileSetIterator(this, false);
        }

        public TileSetIterator GetColumnByColumnIteratorReversed()
        {
            return new ColumnByColumnTileSetIterator(this, true);
        }

        public IEnumerator<Tile> GetEnumerator()
        {
            return tiles.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
