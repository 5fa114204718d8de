using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Alignment
{
    /// <summary>
    /// Interface for validating Tile Registration
    /// </summary>
    public interface ITileRegistrationValidator : ITileSetWorker
    {
        /// <summary>
        /// Gets or sets a value indicating whether [enabled].
        /// </summary>
        /// <value><c>true</c> if [enabled]; otherwise, <c>false</c>.</value>
        bool Enabled { get; set; }

        /// <summary>
        /// Validates the specified registration.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <param name="registrations">The registrations.</param>
        void Validate(Tile tile, NeighborRegistrationCollection registrations);

        /// <summary>
        /// Validates all.
        /// </summary>
        /// <returns>TileSetWorkerResults.</returns>
        TileSetWorkerResults ValidateAll();
    }
}
