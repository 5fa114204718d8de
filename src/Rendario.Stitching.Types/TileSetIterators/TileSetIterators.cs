/*
 * Supplies the orders in which tile walks visit a collection: row by row or column by column, each
 * optionally reversed, and a chain of such walks run one after another.
 */
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Stitching.Types.TileSetIterators
{
    /// <summary>
    /// Walks the tiles row by row, or backwards.
    /// </summary>
    public class RowByRowTileSetIterator : TileSetIterator
    {
        private readonly bool reversed;

        public RowByRowTileSetIterator(TileCollection tiles, bool reversed) : base(tiles)
        {
            this.reversed = reversed;
        }

        protected override IEnumerable<Tile> GetTilesInOrder()
        {
            // TileCollection already enumerates row by row. Reverse buffers the tiles and yields
            // them from the last row's last column back to the start.
            return reversed ? Tiles.Reverse() : Tiles;
        }
    }

    /// <summary>
    /// Walks the tiles column by column, or backwards.
    /// </summary>
    public class ColumnByColumnTileSetIterator : TileSetIterator
    {
        private readonly bool reversed;

        public ColumnByColumnTileSetIterator(TileCollection tiles, bool reversed) : base(tiles)
        {
            this.reversed = reversed;
        }

        protected override IEnumerable<Tile> GetTilesInOrder()
        {
            // For example, tiles [0,0], [0,1] and [1,0] come out as [0,0], [1,0], [0,1], and
            // reversed as [0,1], [1,0], [0,0].
            var order = Tiles.OrderBy(tile => tile.Column).ThenBy(tile => tile.Row);
            return reversed ? order.Reverse() : order;
        }
    }

    /// <summary>
    /// Runs single-pass iterators one after the other; passes not yet started may be removed while it runs.
    /// </summary>
    public class MultiPassTileSetIterator : TileSetIterator
    {
        public MultiPassTileSetIterator(TileCollection tiles, TileSetIterator[] singlePassIterators) : base(tiles)
        {
            SinglePassIterators = new List<TileSetIterator>(singlePassIterators);
        }

        public List<TileSetIterator> SinglePassIterators { get; }

        public int NumberOfPasses
        {
            get { return SinglePassIterators.Count; }
        }

        public int CurrentPass { get; private set; }

        public override int TotalNumberOfIterations
        {
            // Sums the passes' own counts, so two passes over 6 tiles give 12, which matches
            // CurrentIteration running 0..11 across the passes.
            get { return SinglePassIterators.Sum(iterator => iterator.TotalNumberOfIterations); }
        }

        protected override IEnumerable<Tile> GetTilesInOrder()
        {
            // Count is read again before each pass, so passes removed from or added to the end of
            // the list are taken into account. Each inner foreach also updates that pass's own
            // Current.
            for (CurrentPass = 0; CurrentPass < SinglePassIterators.Count; CurrentPass++)
            {
                foreach (Tile tile in SinglePassIterators[CurrentPass])
                {
                    yield return tile;
                }
            }
        }
    }
}
