using System;
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Common.LargeImage;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// An algorithm that works on a tile set and its registrations.
    /// </summary>
    public interface ITileSetWorker
    {
        TileSet TileSet { get; set; }
        TileRegistrationCollection TileRegistrations { get; set; }
        bool IsRunning { get; }
        void Abort();
        void Reset();
        event EventHandler ProcessingStarted;
        event ProgressChangedEventHandler ProgressChanged;
    }

    /// <summary>
    /// Registers the tiles of a tile set to their neighbours.
    /// </summary>
    public interface ITileSetAligner : ITileSetWorker
    {
        TileSetWorkerResults RegisterTileSet();
        void RegisterTile(Tile tileToRegister, AdjacentPosition[] neighborsToRegisterTo);
        /// <summary>
        /// Validates the existing registrations anew.
        /// </summary>
        void ReevaluateRegistrationsValidity();
    }

    /// <summary>
    /// Calculates the tile positions from the registrations.
    /// </summary>
    public interface ITileSetPositionCalculator : ITileSetWorker
    {
        TileSetWorkerResults CalculateAllPositions();
        /// <summary>
        /// Calculates anew the positions that are not valid.
        /// </summary>
        TileSetWorkerResults RecalculateInvalidPositions();
        void CalculateTilePosition(Tile tile);
    }

    /// <summary>
    /// Blends the tiles at their positions into one montage on its canvas.
    /// </summary>
    public interface ITileSetBlender : ITileSetWorker
    {
        TileSetWorkerResults StitchTiles();
        ILargeImage Canvas { get; }
    }

    /// <summary>
    /// The outcome of a worker's job: success, abort or error, with the tiles processed and those that failed.
    /// </summary>
    public class TileSetWorkerResults
    {
        /// <summary>
        /// Success is listed first, so it is the default value. A results object made with the
        /// parameterless constructor reports Success until ExecutionResult is set.
        /// </summary>
        public enum OperationResult
        {
            Success,
            Aborted,
            Error
        }

        /// <summary>
        /// Leaves ExecutionResult at Success, NumberOfProcessedTiles at 0 and Exception null.
        /// </summary>
        public TileSetWorkerResults()
        {
        }

        public TileSetWorkerResults(OperationResult result, int numberOfProcessedTiles)
        {
            ExecutionResult = result;
            NumberOfProcessedTiles = numberOfProcessedTiles;
        }

        public OperationResult ExecutionResult { get; set; }
        public int NumberOfProcessedTiles { get; set; }
        public Exception Exception { get; set; }
        /// <summary>
        /// Both lists are created with the object and cannot be replaced. Callers add to them and
        /// never see null.
        /// </summary>
        public List<Tile> FailedTiles { get; } = new List<Tile>();
        public List<Tile> ErroredTiles { get; } = new List<Tile>();
    }

    /// <summary>
    /// An error while a worker processed one tile.
    /// </summary>
    public class TileSetWorkerException : Exception
    {
        /// <summary>
        /// The message is built from the position and the inner message. Row 2, column 5 gives
        /// "Error processing tile [2,5]: " followed by that message, and nothing after the colon
        /// when innerException is null.
        /// </summary>
        public TileSetWorkerException(int row, int column, Exception innerException, Tile tile)
            : this(row, column, $"Error processing tile [{row},{column}]: {innerException?.Message}", innerException, tile)
        {
        }

        /// <summary>
        /// Leaves Tile null, while Row and Column still give the position.
        /// </summary>
        public TileSetWorkerException(int row, int column, string message, Exception innerException)
            : this(row, column, message, innerException, null)
        {
        }

        public TileSetWorkerException(int row, int column, string message, Exception innerException, Tile tile)
            : base(message, innerException)
        {
            Row = row;
            Column = column;
            Tile = tile;
        }

        /// <summary>
        /// Row and Column are kept apart from Tile, so the position is known even when no tile was
        /// passed.
        /// </summary>
        public int Row { get; }
        public int Column { get; }
        public Tile Tile { get; }
    }

    /// <summary>
    /// Names the tile an event is about.
    /// </summary>
    public class TileEventArgs : EventArgs
    {
        public TileEventArgs(Tile tile)
        {
            Tile = tile;
        }

        /// <param name="tile">The tile.</param>
        /// <param name="registrations">The tile's registrations to its neighbours.</param>
        public TileEventArgs(Tile tile, NeighborRegistrationCollection registrations)
            : this(tile)
        {
        }

        public Tile Tile { get; }
    }
}
