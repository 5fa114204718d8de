/*
 * Gives tile walks a shared enumeration that records the tile and the 0-based step it has reached,
 * so code inside a foreach can ask where the walk stands. Subclasses only supply the order.
 */
using System.Collections;
using System.Collections.Generic;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// Walks the present tiles of a collection in its own order and tells where it stands.
    /// </summary>
    public abstract class TileSetIterator : IEnumerable<Tile>
    {
        protected TileSetIterator(TileCollection tiles)
        {
            Tiles = tiles;
        }

        protected TileCollection Tiles { get; }

        public Tile Current { get; private set; }

        public int CurrentRow
        {
            // Current stays null until enumeration has yielded a tile, so reading this before then
            // throws.
            get { return Current.Row; }
        }

        public int CurrentColumn
        {
            get { return Current.Column; }
        }

        public TileKey CurrentTileKey
        {
            get { return Current.TileKey; }
        }

        /// <summary>
        /// 0-based number of the current step.
        /// </summary>
        public int CurrentIteration { get; private set; }

        public virtual int TotalNumberOfIterations
        {
            get { return Tiles.Count; }
        }

        protected abstract IEnumerable<Tile> GetTilesInOrder();

        public IEnumerator<Tile> GetEnumerator()
        {
            // This runs on the first MoveNext of each enumeration, and the increment comes before
            // the yield. So the first tile is step 0, and a second enumeration starts again at 0.
            CurrentIteration = -1;
            foreach (Tile tile in GetTilesInOrder())
            {
                CurrentIteration++;
                Current = tile;
                yield return tile;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
