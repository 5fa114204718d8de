using System.Collections.Generic;

namespace Rendario.Stitching.Types.Extensions
{
    public static class TileRegistrationCollectionExtensions
    {
        /// <summary>Where the neighbours lie that the tile has registrations to.</summary>
        public static IEnumerable<AdjacentPosition> GetRegisteredNeighbors(this TileRegistrationCollection registrations, Tile tile) =>
            registrations.GetRegistrationsToNeighbors(tile).NeighborLocations;
    }
}
