using System;
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Common.LargeImage;

namespace Rendario.Stitching.Types
{
    /// <summary>An algorithm that works on a tile set and its registrations.</summary>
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

    public interface ITileSetAligner : ITileSetWorker
    {
        TileSetWorkerResults RegisterTileSet();
        void RegisterTile(Tile tileToRegister, AdjacentPosition[] neighborsToRegisterTo);
        void ReevaluateRegistrationsValidity();
    }

    public interface ITileSetPositionCalculator : ITileSetWorker
    {
        TileSetWorkerResults CalculateAllPositions();
        TileSetWorkerResults RecalculateInvalidPositions();
        void CalculateTilePosition(Tile tile);
    }

    public interface ITileSetBlender : ITileSetWorker
    {
        TileSetWorkerResults StitchTiles();
        ILargeImage Canvas { get; }
    }

    public class TileSetWorkerResults
    {
        public enum OperationResult
        {
            Success,
            Ok = Success,
            Aborted,
            Error,
            Failed = Error
        }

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
        public List<Tile> FailedTiles { get; } = new List<Tile>();
        public List<Tile> ErroredTiles { get; } = new List<Tile>();
    }

    public class TileSetWorkerException : Exception
    {
        public TileSetWorkerException(int row, int column, Exception innerException, Tile tile)
            : this(row, column, $"Error processing tile [{row},{column}]: {innerException?.Message}", innerException, tile)
        {
        }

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

        public int Row { get; }
        public int Column { get; }
        public Tile Tile { get; }
    }

    public class TileEventArgs : EventArgs
    {
        public TileEventArgs(Tile tile) : this(tile, null)
        {
        }

        public TileEventArgs(Tile tile, NeighborRegistrationCollection registrations)
        {
            Tile = tile;
            Registrations = registrations;
        }

        public Tile Tile { get; }
        public NeighborRegistrationCollection Registrations { get; }
    }
}
