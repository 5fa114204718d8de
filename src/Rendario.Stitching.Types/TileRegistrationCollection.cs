/*
 * Holds one registration for each registered tile pair and answers lookups from the side of either
 * tile. A registration is stored in the direction it was made; a query from the other tile gets
 * its Inverse, whose RelativePosition is negated but which shares score and validity with the
 * stored one. Each per-tile lookup builds a new NeighborRegistrationCollection by scanning the
 * whole list and keying each registration by where the other tile lies. The filters and validity
 * counts work on that snapshot. NeighborTileCollection has the same position-keyed shape, but for
 * neighbouring tiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// The registrations of a tile set, one for each registered pair of neighbours.
    /// </summary>
    public class TileRegistrationCollection : IEnumerable<TileRegistration>
    {
        /// <summary>
        /// Holds each registration as it was added. Replace keeps at most one entry for each
        /// unordered pair of tiles.
        /// </summary>
        private readonly List<TileRegistration> registrations = new List<TileRegistration>();

        public int Count
        {
            get { return registrations.Count; }
        }

        public void Clear()
        {
            registrations.Clear();
        }

        /// <summary>
        /// Adds the registration in place of any earlier one between the same two tiles.
        /// </summary>
        public void Replace(TileRegistration registration)
        {
            // Both directions are removed: adding B->A drops an earlier A->B as well as an earlier
            // B->A, so lookups never see two measurements for one pair.
            registrations.RemoveAll(r => Joins(r, registration.ReferenceTile, registration.Tile) || Joins(r, registration.Tile, registration.ReferenceTile));
            registrations.Add(registration);
        }

        /// <summary>
        /// The registrations of the tile to its neighbours, each seen from the tile, keyed by where the neighbour lies.
        /// </summary>
        public NeighborRegistrationCollection GetRegistrationsToNeighbors(Tile tile)
        {
            return GetRegistrationsToNeighbors(tile.TileKey);
        }

        public NeighborRegistrationCollection GetRegistrationsToNeighbors(TileKey tile, AdjacentPosition[] neighbors)
        {
            return GetRegistrationsToNeighbors(tile).Filter(neighbors);
        }

        private NeighborRegistrationCollection GetRegistrationsToNeighbors(TileKey tile)
        {
            // The result is a fresh collection on every call, so later changes to this list do not
            // reach it. Changes made through its registrations do reach the stored registrations,
            // because those registrations share their measurements.
            var result = new NeighborRegistrationCollection(tile);
            foreach (var registration in registrations)
            {
                TileRegistration seenFromTile = null;
                // A registration where the tile is the registered tile already has the neighbour
                // as its reference tile. Where the tile is the reference tile, the Inverse swaps
                // the two tiles, so in both cases the neighbour ends up as the reference tile.
                if (registration.Tile == tile)
                {
                    seenFromTile = registration;
                }
                else if (registration.ReferenceTile == tile)
                {
                    seenFromTile = registration.Inverse;
                }

                if (seenFromTile != null)
                {
                    // Each registration is keyed by where the neighbour lies. A pair that is not a
                    // grid neighbour gets None. Dictionary.Add throws on a repeated key, so each
                    // tile may have at most one registration per position, with None counting as a
                    // position.
                    result.Add(tile.GetPositioningOfNeighbor(seenFromTile.ReferenceTile), seenFromTile);
                }
            }
            return result;
        }

        public bool TryGetRegistration(AdjacentPosition direction, Tile tile, out TileRegistration registration)
        {
            return TryGetRegistration(direction, tile.TileKey, out registration);
        }

        public bool TryGetRegistration(AdjacentPosition direction, TileKey tile, out TileRegistration registration)
        {
            // The position is matched exactly as GetPositioningOfNeighbor names it, so LocalLoop
            // or a Center name never finds anything here.
            return GetRegistrationsToNeighbors(tile).TryGetValue(direction, out registration);
        }

        /// <summary>
        /// The registration between the two tiles with <paramref name="fromTile"/> as reference.
        /// </summary>
        public bool TryGetRegistration(TileKey fromTile, TileKey toTile, out TileRegistration registration)
        {
            // A stored registration in the asked-for direction is returned as it is. Otherwise the
            // reverse one is turned around: a stored B->A with offset (100, 2) comes back as A->B
            // with (-100, -2).
            registration = registrations.FirstOrDefault(r => Joins(r, fromTile, toTile));
            if (registration == null)
            {
                registration = registrations.FirstOrDefault(r => Joins(r, toTile, fromTile))?.Inverse;
            }
            // Returns false, with registration set to null, when the two tiles have no
            // registration in either direction.
            return registration != null;
        }

        private static bool Joins(TileRegistration registration, TileKey fromTile, TileKey toTile)
        {
            return registration.ReferenceTile == fromTile && registration.Tile == toTile;
        }

        /// <summary>
        /// Enumerates the stored registrations in the direction each was made, with no inverses
        /// added.
        /// </summary>
        public IEnumerator<TileRegistration> GetEnumerator()
        {
            return registrations.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The registrations of one tile to its neighbours, keyed by where each neighbour lies.
    /// </summary>
    public class NeighborRegistrationCollection
    {
        private readonly Dictionary<AdjacentPosition, TileRegistration> registrations = new Dictionary<AdjacentPosition, TileRegistration>();

        /// <param name="tile">The tile whose registrations the collection holds.</param>
        public NeighborRegistrationCollection(TileKey tile)
        {
        }

        private NeighborRegistrationCollection()
        {
        }

        public void Add(AdjacentPosition position, TileRegistration registration)
        {
            // Dictionary.Add throws on a duplicate position, so each position holds at most one
            // registration.
            registrations.Add(position, registration);
        }

        public bool ContainsKey(AdjacentPosition position)
        {
            return registrations.ContainsKey(position);
        }

        public bool TryGetValue(AdjacentPosition position, out TileRegistration registration)
        {
            return registrations.TryGetValue(position, out registration);
        }

        public TileRegistration this[AdjacentPosition position]
        {
            get { return registrations[position]; }
        }

        public int Count
        {
            get { return registrations.Count; }
        }

        /// <summary>
        /// Counts the registrations whose IsValid is set.
        /// </summary>
        public int CountValid
        {
            get { return registrations.Values.Count(r => r.IsValid); }
        }

        public bool HasOnlyInvalidRegistrations
        {
            // An empty collection does not count here; the property is true only when there is at
            // least one registration and none of them is valid.
            get { return Count > 0 && CountValid == 0; }
        }

        public IEnumerable<AdjacentPosition> NeighborLocations
        {
            // The keys show where the registered neighbours lie; extension methods read them
            // through GetRegisteredNeighbors.
            get { return registrations.Keys; }
        }

        public IEnumerable<TileRegistration> Values
        {
            get { return registrations.Values; }
        }

        public NeighborRegistrationCollection ValidRegistrations
        {
            // Builds a new collection holding only the valid registrations; this collection is
            // left as it is.
            get { return Where((registration, position) => registration.IsValid); }
        }

        public NeighborRegistrationCollection Filter(AdjacentPosition[] positions)
        {
            return Where((registration, position) => positions.Contains(position));
        }

        public IEnumerable<AdjacentPosition> MatchingNeighbors(IEnumerable<AdjacentPosition> positions)
        {
            // Keeps the given positions in the caller's order and drops each one that has no
            // registration.
            return positions.Where(ContainsKey);
        }

        private NeighborRegistrationCollection Where(Func<TileRegistration, AdjacentPosition, bool> predicate)
        {
            // Uses the parameterless constructor because the copy needs no tile. The copy holds
            // the same registration objects, not copies of them.
            var result = new NeighborRegistrationCollection();
            foreach (var pair in registrations.Where(pair => predicate(pair.Value, pair.Key)))
            {
                result.Add(pair.Key, pair.Value);
            }
            return result;
        }
    }

    /// <summary>
    /// The neighbours of one tile, keyed by where each lies.
    /// </summary>
    public class NeighborTileCollection : IEnumerable<KeyValuePair<AdjacentPosition, Tile>>
    {
        private readonly Dictionary<AdjacentPosition, Tile> tiles = new Dictionary<AdjacentPosition, Tile>();

        /// <param name="tile">The tile whose neighbours the collection holds.</param>
        public NeighborTileCollection(Tile tile)
        {
        }

        private NeighborTileCollection()
        {
        }

        public void Add(AdjacentPosition position, Tile tile)
        {
            tiles.Add(position, tile);
        }

        public bool ContainsKey(AdjacentPosition position)
        {
            return tiles.ContainsKey(position);
        }

        public bool TryGetValue(AdjacentPosition position, out Tile tile)
        {
            return tiles.TryGetValue(position, out tile);
        }

        public bool TryGetTile(TileKey key, out Tile tile)
        {
            // Searches the neighbours one by one for the key; returns false, with tile set to
            // null, when no neighbour has it.
            tile = tiles.Values.FirstOrDefault(t => t.TileKey == key);
            return tile != null;
        }

        public Tile this[AdjacentPosition position]
        {
            get { return tiles[position]; }
        }

        public int Count
        {
            get { return tiles.Count; }
        }

        public IEnumerable<AdjacentPosition> NeighborLocations
        {
            get { return tiles.Keys; }
        }

        public IEnumerable<Tile> Tiles
        {
            get { return tiles.Values; }
        }

        public NeighborTileCollection WithValidPositions
        {
            // A neighbour must have a position and that position must be marked valid. Tiles whose
            // position is only a fallback estimate are dropped.
            get { return Where(pair => pair.Value.HasPosition && pair.Value.PositioningDetails.IsValidPosition); }
        }

        public NeighborTileCollection Filter(AdjacentPosition[] positions)
        {
            // Positions in the array that have no neighbour are skipped, so the result may hold
            // fewer entries than the array.
            return Where(pair => positions.Contains(pair.Key));
        }

        private NeighborTileCollection Where(Func<KeyValuePair<AdjacentPosition, Tile>, bool> predicate)
        {
            var result = new NeighborTileCollection();
            // Copies into a new collection, so the filters never change this one.
            foreach (var pair in tiles.Where(predicate))
            {
                result.Add(pair.Key, pair.Value);
            }
            return result;
        }

        public IEnumerator<KeyValuePair<AdjacentPosition, Tile>> GetEnumerator()
        {
            return tiles.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
