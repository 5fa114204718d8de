using System.Collections.Generic;

namespace Rendario.Stitching.Types.Extensions
{
    /// <summary>
    /// Queries on the registrations of a tile set.
    /// </summary>
    public static class TileRegistrationCollectionExtensions
    {
        /// <summary>
        /// Where the neighbours lie that the tile has registrations to.
        /// </summary>
        public static IEnumerable<AdjacentPosition> GetRegisteredNeighbors(this TileRegistrationCollection registrations, Tile tile)
        {
            return registrations.GetRegistrationsToNeighbors(tile).NeighborLocations;
        }
    }
}
