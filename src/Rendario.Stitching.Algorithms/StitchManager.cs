/*
 * Runs a tile-stitching pipeline over one shared TileSet: alignment (initial positions,
 * registration, position optimization), re-validation or re-optimization of registrations, and
 * blending into a montage. Each public operation checks its preconditions and sets State and
 * StatusMessage, raising StateChanged. It attaches this class's handler to the active worker's
 * ProgressChanged only for the duration of the run, and hands the worker the current TileSet and
 * TileRegistrations before calling it. Errors thrown by the work are caught, logged, kept in
 * LastException and reported in the returned results with State set to Error. Precondition
 * failures are thrown to the caller instead.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Rendario.Stitching.Algorithms.Positioning.Factories;
using Rendario.Stitching.Types;
using Maps.Common.LargeImage;
using Rendario.Applications.Perseus.ServiceLogger;
using Rendario.Stitching.Types.Extensions;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms
{
   public class StitchManager
   {
      private readonly InitialPositionCalculatorFactory initialPositionCalculatorFactory;
      private readonly ILogger<StitchManager> logger;

      public TileSet TileSet{ get; set; }
      /// <summary>
      /// DoRegistration replaces this with a new collection on each full alignment, so a reference
      /// taken before AlignTiles no longer sees the current registrations.
      /// </summary>
      public TileRegistrationCollection TileRegistrations { get; set; }
      /// <summary>
      /// Registration, Optimizer and Stitching are never created here, so a caller must assign them
      /// before any operation that uses them.
      /// </summary>
      public ITileSetAligner Registration{ get; set; }
      public ITileSetPositionCalculator Optimizer { get; set; }
      public ITileSetBlender Stitching { get; set; }
      /// <summary>
      /// Set from Stitching.Canvas only when StitchTiles succeeds; an error leaves the previous
      /// montage in place.
      /// </summary>
      public ILargeImage Montage { get; set; }
      public string StatusMessage { get; private set; }
      public Exception LastException { get; private set; }
      public StitchManagerState State { get; private set; }
      /// <summary>
      /// Set by Abort and never reset here, so it stays true for every later operation on this
      /// instance.
      /// </summary>
      public bool Aborted { get; private set; }

      public StitchManager(InitialPositionCalculatorFactory initialPositionCalculatorFactory, ILogger<StitchManager> logger)
      {
         this.initialPositionCalculatorFactory = initialPositionCalculatorFactory;
         this.logger = logger;
         TileRegistrations = new TileRegistrationCollection();
         Aborted = false;
      }

      public event ProgressChangedEventHandler ProgressChanged;
      public event EventHandler<EventArgs> StateChanged;

      private void OnStateChanged()
      {
         StateChanged?.Invoke(this, new EventArgs());
      }

      private void OnProgressChanged(ProgressChangedEventArgs ev)
      {
         ProgressChanged?.Invoke(this, ev);
      }

      /// <summary>
      /// Optimization fills the upper half of the overall scale: an optimizer report of 40% becomes
      /// 50 + 40 / 2 = 70%, and integer division turns 41% into 70% too. Reports arriving in any
      /// other state are dropped.
      /// </summary>
      private void Optimizer_ProgressChanged(object? sender, ProgressChangedEventArgs e)
      {
         if (State == StitchManagerState.Optimizing)
         {
            OnProgressChanged(new ProgressChangedEventArgs(50 + e.ProgressPercentage / 2, e.UserState));
         }
      }

      /// <summary>
      /// Registration fills the lower half of the overall scale: a report of 60% becomes 30%.
      /// Reports arriving in any other state are dropped.
      /// </summary>
      private void Registration_ProgressChanged(object? sender, ProgressChangedEventArgs e)
      {
         if (State == StitchManagerState.Registering)
         {
            OnProgressChanged(new ProgressChangedEventArgs(e.ProgressPercentage / 2, e.UserState));
         }
      }

      /// <summary>
      /// Blending is reported on its own 0–100 scale, unchanged.
      /// </summary>
      private void Stitching_ProgressChanged(object? sender, ProgressChangedEventArgs e)
      {
         if (State == StitchManagerState.Stitching)
         {
            OnProgressChanged(e);
         }
      }

      /// <summary>
      /// A null message keeps the previous StatusMessage, but StateChanged is raised either way.
      /// </summary>
      private void SetState(StitchManagerState state, string message)
      {
         State = state;
         if(message != null)
            StatusMessage = message;
         OnStateChanged();
      }

      private void SetState(StitchManagerState state)
      {
         SetState(state, null);
      }

      private void SetStatusMessage(string message)
      {
         StatusMessage = message;
         OnStateChanged();
      }

      /// <summary>
      /// Forwards to the worker of the current phase. In Idle or Error it throws
      /// InvalidOperationException and leaves Aborted unchanged. Aborted is set only after the
      /// worker's Abort returns.
      /// </summary>
      public void Abort()
      {
         logger.LogInformation($"{nameof(Abort)}");
         if (State == StitchManagerState.Optimizing)
         {
            Optimizer.Abort();
         }
         else if (State == StitchManagerState.Registering)
         {
            Registration.Abort();
         }
         else if (State == StitchManagerState.Stitching)
         {
            Stitching.Abort();
         }
         else
         {
            throw new InvalidOperationException("Cannot abort at this time.");
         }

         Aborted = true;
      }

      public TileSetWorkerResults StitchTiles()
      {
         logger.LogInformation($"{nameof(StitchTiles)}");
         ThrowIfTileSetNull();
         ThrowIfRegistrationsNull();
         var stitchingResults = new TileSetWorkerResults();
         try
         {
            SetState(StitchManagerState.Stitching, "Stitching tiles...");
            // The handler is removed in the finally block, so repeated calls do not stack
            // subscriptions.
            Stitching.ProgressChanged += Stitching_ProgressChanged;
            Stitching.TileSet = TileSet;
            Stitching.TileRegistrations = TileRegistrations;
            stitchingResults = Stitching.StitchTiles();
            Montage = Stitching.Canvas;
            SetState(StitchManagerState.Idle, "Stitching done.");
         }
         catch (Exception e)
         {
            stitchingResults ??= new TileSetWorkerResults();
            stitchingResults.Exception = e;
            stitchingResults.ExecutionResult = TileSetWorkerResults.OperationResult.Error;
            logger.LogError(e, $"{nameof(StitchTiles)}, {{message}}", "Error blending tile");
            LastException = e;
            // The status shows a message built from the exception chain, while the full exception
            // stays in LastException and in the results.
            SetState(StitchManagerState.Error, RecursiveExceptionMessage.BuildMessage(e, 2));
         }
         finally
         {
            Stitching.ProgressChanged -= Stitching_ProgressChanged;
         }

         return stitchingResults;
      }

      /// <summary>
      /// Needs only a TileSet, because registrations are rebuilt from scratch. Initial positions
      /// are computed first, then every tile is registered, then all positions are optimized, and
      /// the optimization runs even when registration did not succeed.
      /// </summary>
      public TileSetWorkerResults AlignTiles()
      {
         logger.LogInformation($"{nameof(AlignTiles)}");
         ThrowIfTileSetNull();
         var alignmentResults = new TileSetWorkerResults();
         try
         {
            SetState(StitchManagerState.Registering, "Registering tiles...");
            var positionCalculator = initialPositionCalculatorFactory.Create(TileSet);
            positionCalculator.CalculateAllPositions();
            alignmentResults = DoRegistration();
            TileSetWorkerResults positionResults = CalculatePositions();
            // The registration outcome takes precedence. The optimizer's result and exception
            // replace it only when registration succeeded, so a registration that reports Aborted
            // stays Aborted even if optimization succeeds.
            if (alignmentResults.ExecutionResult == TileSetWorkerResults.OperationResult.Success)
            {
               alignmentResults.ExecutionResult = positionResults.ExecutionResult;
               alignmentResults.Exception = positionResults.Exception;
            }
            // State ends as Idle even when the results report Aborted or Error; only a thrown
            // exception leads to the Error state.
            SetState(StitchManagerState.Idle, GetResultsMessage(alignmentResults));
         }
         catch (Exception e)
         {
            alignmentResults ??= new TileSetWorkerResults();
            alignmentResults.Exception = e;
            alignmentResults.ExecutionResult = TileSetWorkerResults.OperationResult.Error;
            logger.LogError(e, $"{nameof(AlignTiles)}, {{message}}", "Error aligning tiles");
            LastException = e;
            SetState(StitchManagerState.Error, RecursiveExceptionMessage.BuildMessage(e, 2));
         }

         return alignmentResults;
      }

      /// <summary>
      /// Rechecks the validity of existing registrations without registering anew. It returns
      /// nothing, so a failure shows only through State, StatusMessage and LastException.
      /// </summary>
      public void ReValidateRegistrations()
      {
         logger.LogInformation($"{nameof(ReValidateRegistrations)}");
         ThrowIfTileSetNull();
         ThrowIfRegistrationsNull();
         try
         {
            // The Registering state lets Abort reach the Registration worker, but no progress
            // handler is attached during re-evaluation.
            SetState(StitchManagerState.Registering, "Evaluating registrations...");
            ReevaluateRegistrations();
            SetState(StitchManagerState.Idle, "Registrations evaluated.");
         }
         catch (Exception e)
         {
            logger.LogError(e, $"{nameof(ReValidateRegistrations)}, {{message}}", "Error re-evaluating registrations");
            LastException = e;
            SetState(StitchManagerState.Error, RecursiveExceptionMessage.BuildMessage(e, 2));
         }
      }

      /// <summary>
      /// With invalidPositionsOnly true, current positions are kept and only those the optimizer
      /// treats as invalid are recomputed. With false, initial positions are reset and every
      /// position is optimized again from the existing registrations.
      /// </summary>
      public TileSetWorkerResults OptimizePositions(bool invalidPositionsOnly)
      {
         logger.LogInformation($"{nameof(OptimizePositions)}, invalidPositionsOnly: {{invalidPositionsOnly}}", invalidPositionsOnly);
         ThrowIfTileSetNull();
         ThrowIfRegistrationsNull();
         var alignmentResults = new TileSetWorkerResults();
         try
         {
            SetState(StitchManagerState.Optimizing, "Calculating tile positions...");
            if (invalidPositionsOnly)
            {
               alignmentResults = RecalculateInvalidPositions();
            }
            else
            {
               var positionCalculator = initialPositionCalculatorFactory.Create(TileSet);
               positionCalculator.CalculateAllPositions();
               alignmentResults = CalculatePositions();
            }

            SetState(StitchManagerState.Idle, GetResultsMessage(alignmentResults));
         }
         catch (Exception e)
         {
            alignmentResults ??= new TileSetWorkerResults();
            alignmentResults.Exception = e;
            alignmentResults.ExecutionResult = TileSetWorkerResults.OperationResult.Error;
            logger.LogError(e, $"{nameof(OptimizePositions)}, {{message}}", "Error optimizing positions");
            LastException = e;
            SetState(StitchManagerState.Error, RecursiveExceptionMessage.BuildMessage(e, 2));
         }

         return alignmentResults;
      }

      /// <summary>
      /// With a null or empty neighbor list nothing is registered or moved; a default results
      /// object is returned and State becomes Idle.
      /// </summary>
      public TileSetWorkerResults AlignSingleTile(Tile tile, params AdjacentPosition[] neighbors)
      {
         logger.LogInformation($"{nameof(AlignSingleTile)}, {{tile}}, {{neighbors}}", tile, neighbors);
         ThrowIfTileSetNull();
         var alignmentResults = new TileSetWorkerResults();
         try
         {
            if (TileRegistrations == null)
            {
               TileRegistrations = new TileRegistrationCollection();
            }
            if (neighbors != null && neighbors.Any())
            {
               // The existing collection is passed as it is, not replaced, so this tile's new
               // registrations join those already present.
               Registration.TileRegistrations = TileRegistrations;
               alignmentResults = DoRegistrationSingleTile(tile, neighbors);
               Optimizer.TileSet = TileSet;
               Optimizer.TileRegistrations = TileRegistrations;
               // The tile is placed first, so that its registered neighbors and any invalid
               // positions are then recomputed against its new position.
               CalculatePosition(tile);
               RecalculateAffectedTiles(tile);
            }

            // The message reflects only the registration result, because the results of the
            // position calculations below are not inspected.
            SetState(StitchManagerState.Idle, GetResultsMessage(alignmentResults));
         }
         catch (Exception e)
         {
            alignmentResults ??= new TileSetWorkerResults();
            alignmentResults.Exception = e;
            alignmentResults.ExecutionResult = TileSetWorkerResults.OperationResult.Error;
            logger.LogError(e, $"{nameof(AlignSingleTile)}, {{message}}", "Error aligning tile");
            LastException = e;
            SetState(StitchManagerState.Error, RecursiveExceptionMessage.BuildMessage(e, 2));
         }

         return alignmentResults;
      }

      /// <summary>
      /// Returns a fixed success result whenever RegisterTile returns without throwing; a failure
      /// surfaces as an exception to AlignSingleTile.
      /// </summary>
      private TileSetWorkerResults DoRegistrationSingleTile(Tile tile, params AdjacentPosition[] positions)
      {
         SetState(StitchManagerState.Registering, "Registering tiles...");
         Registration.ProgressChanged += Registration_ProgressChanged;
         try
         {
            Registration.TileSet = TileSet;
            Registration.RegisterTile(tile, positions);
            return new TileSetWorkerResults(TileSetWorkerResults.OperationResult.Success, 1);
         }
         finally
         {
            Registration.ProgressChanged -= Registration_ProgressChanged;
         }
      }

      /// <summary>
      /// Shared by AlignTiles and OptimizePositions. Switching to Optimizing here is what moves
      /// progress reports into the upper half of the scale.
      /// </summary>
      private TileSetWorkerResults CalculatePositions()
      {
         SetState(StitchManagerState.Optimizing, "Optimizing positions...");
         Optimizer.ProgressChanged += Optimizer_ProgressChanged;
         try
         {
            Optimizer.TileSet = TileSet;
            Optimizer.TileRegistrations = TileRegistrations;
            return Optimizer.CalculateAllPositions();
         }
         finally
         {
            Optimizer.ProgressChanged -= Optimizer_ProgressChanged;
         }
      }

      private TileSetWorkerResults RecalculateInvalidPositions()
      {
         SetState(StitchManagerState.Optimizing, "Calculating positions...");
         Optimizer.ProgressChanged += Optimizer_ProgressChanged;
         try
         {
            Optimizer.TileSet = TileSet;
            Optimizer.TileRegistrations = TileRegistrations;
            return Optimizer.RecalculateInvalidPositions();
         }
         finally
         {
            Optimizer.ProgressChanged -= Optimizer_ProgressChanged;
         }
      }

      private void ReevaluateRegistrations()
      {
         Registration.TileSet = TileSet;
         Registration.TileRegistrations = TileRegistrations;
         Registration.ReevaluateRegistrationsValidity();
      }

      private void CalculatePosition(Tile tile)
      {
         Optimizer.TileSet = TileSet;
         Optimizer.TileRegistrations = TileRegistrations;
         Optimizer.CalculateTilePosition(tile);
      }

      /// <summary>
      /// Each registered neighbor is repositioned one by one, then a pass over invalid positions
      /// follows, and the result of that pass is discarded.
      /// </summary>
      private void RecalculateAffectedTiles(Tile tile)
      {
         Optimizer.TileSet = TileSet;
         Optimizer.TileRegistrations = TileRegistrations;
         RecalculateRegisteredNeighbors(tile);
         Optimizer.RecalculateInvalidPositions();
      }

      /// <summary>
      /// For each adjacency registered for this tile, the neighbor is looked up in the TileSet and
      /// its position recalculated.
      /// </summary>
      private void RecalculateRegisteredNeighbors(Tile tile)
      {
         foreach (AdjacentPosition tileRegistration in TileRegistrations.GetRegisteredNeighbors(tile))
         {
            Tile neighborTile = TileSet.GetNeighbor(tile, tileRegistration);
            Optimizer.CalculateTilePosition(neighborTile);
         }
      }

      /// <summary>
      /// The worker and the manager end up sharing one fresh collection, which the worker then
      /// fills, so every earlier registration is discarded.
      /// </summary>
      private TileSetWorkerResults DoRegistration()
      {
         SetState(StitchManagerState.Registering, "Registering tiles...");
         Registration.ProgressChanged += Registration_ProgressChanged;
         try
         {
            Registration.TileSet = TileSet;
            Registration.TileRegistrations = new TileRegistrationCollection();
            TileRegistrations = Registration.TileRegistrations;
            return Registration.RegisterTileSet();
         }
         finally
         {
            Registration.ProgressChanged -= Registration_ProgressChanged;
         }
      }

      /// <summary>
      /// The wording speaks of alignment even when the caller was OptimizePositions or
      /// AlignSingleTile.
      /// </summary>
      private string GetResultsMessage(TileSetWorkerResults alignmentResults)
      {
         return alignmentResults.ExecutionResult switch
         {
            TileSetWorkerResults.OperationResult.Aborted => "Tile alignment aborted.",
            TileSetWorkerResults.OperationResult.Error => "Tile alignment failed.",
            TileSetWorkerResults.OperationResult.Success =>"Tile alignment successful.",
            _ => "Tile alignment finished with unknown results"
         };
      }

      /// <summary>
      /// Called before the try blocks, so the exception reaches the caller instead of being
      /// recorded in the results or in State.
      /// </summary>
      private void ThrowIfTileSetNull()
      {
         if (TileSet == null)
         {
            throw new InvalidOperationException("TileSet cannot be null");
         }
      }

      private void ThrowIfRegistrationsNull()
      {
         if (TileRegistrations == null)
         {
            throw new InvalidOperationException("TileRegistrations cannot be null");
         }
      }
   }
}
