using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Stitching.Types
{
    /// <summary>The registrations of a tile set, one for each registered pair of neighbours.</summary>
    public class TileRegistrationCollection : IEnumerable<TileRegistration>
    {
        private readonly List<TileRegistration> registrations = new List<TileRegistration>();

        public int Count => registrations.Count;

        public void Clear() => registrations.Clear();

        /// <summary>Adds the registration in place of any earlier one between the same two tiles.</summary>
        public void Replace(TileRegistration registration)
        {
            registrations.RemoveAll(r => Joins(r, registration.ReferenceTile, registration.Tile) || Joins(r, registration.Tile, registration.ReferenceTile));
            registrations.Add(registration);
        }

        /// <summary>The registrations of the tile to its neighbours, each seen from the tile, keyed by where the neighbour lies.</summary>
        public NeighborRegistrationCollection GetRegistrationsToNeighbors(Tile tile) => GetRegistrationsToNeighbors(tile.TileKey);

        public NeighborRegistrationCollection GetRegistrationsToNeighbors(TileKey tile, AdjacentPosition[] neighbors) =>
            GetRegistrationsToNeighbors(tile).Filter(neighbors);

        private NeighborRegistrationCollection GetRegistrationsToNeighbors(TileKey tile)
        {
            var result = new NeighborRegistrationCollection(tile);
            foreach (var registration in registrations)
            {
                var seenFromTile = registration.Tile == tile ? registration : registration.ReferenceTile == tile ? registration.Inverse : null;
                if (seenFromTile != null)
                {
                    result.Add(tile.GetPositioningOfNeighbor(seenFromTile.ReferenceTile), seenFromTile);
                }
            }
            return result;
        }

        public bool TryGetRegistration(AdjacentPosition direction, Tile tile, out TileRegistration registration) =>
            TryGetRegistration(direction, tile.TileKey, out registration);

        public bool TryGetRegistration(AdjacentPosition direction, TileKey tile, out TileRegistration registration) =>
            GetRegistrationsToNeighbors(tile).TryGetValue(direction, out registration);

        /// <summary>The registration between the two tiles with <paramref name="fromTile"/> as reference.</summary>
        public bool TryGetRegistration(TileKey fromTile, TileKey toTile, out TileRegistration registration)
        {
            registration = registrations.FirstOrDefault(r => Joins(r, fromTile, toTile))
                ?? registrations.FirstOrDefault(r => Joins(r, toTile, fromTile))?.Inverse;
            return registration != null;
        }

        private static bool Joins(TileRegistration registration, TileKey fromTile, TileKey toTile) =>
            registration.ReferenceTile == fromTile && registration.Tile == toTile;

        public IEnumerator<TileRegistration> GetEnumerator() => registrations.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The registrations of one tile to its neighbours, keyed by where each neighbour lies.</summary>
    public class NeighborRegistrationCollection
    {
        private readonly Dictionary<AdjacentPosition, TileRegistration> registrations = new Dictionary<AdjacentPosition, TileRegistration>();

        public NeighborRegistrationCollection(TileKey tile)
        {
            Tile = tile;
        }

        public TileKey Tile { get; }

        public void Add(AdjacentPosition position, TileRegistration registration) => registrations.Add(position, registration);

        public bool ContainsKey(AdjacentPosition position) => registrations.ContainsKey(position);

        public bool TryGetValue(AdjacentPosition position, out TileRegistration registration) => registrations.TryGetValue(position, out registration);

        public TileRegistration this[AdjacentPosition position] => registrations[position];

        public int Count => registrations.Count;

        public int CountValid => registrations.Values.Count(r => r.IsValid);

        public bool HasOnlyInvalidRegistrations => Count > 0 && CountValid == 0;

        public IEnumerable<AdjacentPosition> NeighborLocations => registrations.Keys;

        public IEnumerable<TileRegistration> Registrations => registrations.Values;

        public IEnumerable<TileRegistration> Values => registrations.Values;

        public NeighborRegistrationCollection ValidRegistrations => Where(r => r.IsValid);

        public NeighborRegistrationCollection Filter(AdjacentPosition[] positions) => Where((r, position) => positions.Contains(position));

        public IEnumerable<AdjacentPosition> MatchingNeighbors(IEnumerable<AdjacentPosition> positions) => positions.Where(ContainsKey);

        private NeighborRegistrationCollection Where(System.Func<TileRegistration, bool> predicate) => Where((r, position) => predicate(r));

        private NeighborRegistrationCollection Where(System.Func<TileRegistration, AdjacentPosition, bool> predicate)
        {
            var result = new NeighborRegistrationCollection(Tile);
            foreach (var pair in registrations.Where(pair => predicate(pair.Value, pair.Key)))
            {
                result.Add(pair.Key, pair.Value);
            }
            return result;
        }
    }

    /// <summary>The neighbours of one tile, keyed by where each lies.</summary>
    public class NeighborTileCollection : IEnumerable<KeyValuePair<AdjacentPosition, Tile>>
    {
        private readonly Dictionary<AdjacentPosition, Tile> tiles = new Dictionary<AdjacentPosition, Tile>();

        public NeighborTileCollection(Tile tile)
        {
            Tile = tile;
        }

        public Tile Tile { get; }

        public void Add(AdjacentPosition position, Tile tile) => tiles.Add(position, tile);

        public bool ContainsKey(AdjacentPosition position) => tiles.ContainsKey(position);

        public bool TryGetValue(AdjacentPosition position, out Tile tile) => tiles.TryGetValue(position, out tile);

        public bool TryGetTile(TileKey key, out Tile tile)
        {
            tile = tiles.Values.FirstOrDefault(t => t.TileKey == key);
            return tile != null;
        }

        public Tile this[AdjacentPosition position] => tiles[position];

        public int Count => tiles.Count;

        public IEnumerable<AdjacentPosition> NeighborLocations => tiles.Keys;

        public IEnumerable<Tile> Tiles => tiles.Values;

        public NeighborTileCollection WithValidPositions => Where(pair => pair.Value.HasPosition && pair.Value.PositioningDetails.IsValidPosition);

        public NeighborTileCollection Filter(AdjacentPosition[] positions) => Where(pair => positions.Contains(pair.Key));

        private NeighborTileCollection Where(System.Func<KeyValuePair<AdjacentPosition, Tile>, bool> predicate)
        {
            var result = new NeighborTileCollection(Tile);
            foreach (var pair in tiles.Where(predicate))
            {
                result.Add(pair.Key, pair.Value);
            }
            return result;
        }

        public IEnumerator<KeyValuePair<AdjacentPosition, Tile>> GetEnumerator() => tiles.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
