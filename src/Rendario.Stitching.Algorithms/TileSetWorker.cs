using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Diagnostics;
using Rendario.Stitching.Types;


namespace Rendario.Stitching.Algorithms
{
    /// <summary>
    ///   Base class that can be used to implement tile set based algorithms.
    /// </summary>
    /// <remarks>
    ///   TileSetWorker's public interface can be used to abstract the common
    ///   operations with tile sets. After creating one such implementation
    ///   the user can then set a <see cref="TileSet"/>'s property, a <see cref="TileRegistrationCollection"/>
    ///   (if needed), and proceed to tweak other parameters specific to the particular implementation.  
    ///   <para>
    ///     For the processing of the tile set we offer different methods that implementers
    ///     have to define (i.e there's no standard way of doing this yet, only a strong
    ///     suggestion). Some methods may only apply to certain kinds of images, producing
    ///     different results or even different quality levels (e.g. multi-frequency merging
    ///     wasn't implemented to produce a high resolution image but to improve segmentability).
    ///   </para>
    /// </remarks>
    /// <seealso cref="ITileSetWorker"/>
    /// <seealso cref="TileSet"/>
    /// <seealso cref="TileRegistrationCollection"/>
    public abstract class TileSetWorker : ITileSetWorker
    {
        /// <summary>
        /// ReThrow ends the tile loop with a TileSetWorkerException. CatchAndStop records the error
        /// and returns with an Error result. CatchAndContinue records it and moves on to the next
        /// tile. Precondition failures and exceptions from the iterator, Prepare or Complete
        /// propagate under every mode.
        /// </summary>
        public enum ExceptionHandlingMode
        {
            ReThrow,
            CatchAndStop,
            CatchAndContinue
        }


        protected delegate void StateSafeOperationDelegate();


        /// <summary>
        /// Both flags are written under syncLock. Being volatile lets IsRunning read isRunning
        /// without taking the lock.
        /// </summary>
        private volatile bool isRunning;
        private volatile bool shouldAbort;
        /// <summary>
        /// lastProgress and lastProgressMessage let the percentage-only and message-only overloads
        /// of OnProgressChanged reuse the other half of the previous report.
        /// </summary>
        private int lastProgress;
        private TileSet tileSet;
        private TileRegistrationCollection tileRegistrations; 
        private readonly object syncLock = new object();
        private readonly ILogger logger;
        private string lastProgressMessage = String.Empty;


        /// <summary>
        ///   Tells whether the current implemented algorithm is capable of
        ///   handling sparse tile sets.
        /// </summary>
        /// <remarks>
        ///   A tile set usually is considered sparse if the underlying storage of
        ///   tile images isn't a regular matrix. In that case the algorithm may
        ///   fail if it expects the tiles to start at [0,0] and end at [Rows,Columns]
        ///   or if it assumes to be able to count the exact number of existing tiles.
        ///   Only implementations that know with certainty that they can work well
        ///   on a sparse tile set should override with a value of <c>true</c>.
        /// </remarks>
        [Category("Capabilities")]
        [Description("If true, this implemention supports sparse tile sets")]
        public abstract bool SupportsSparseSets { get; }


        /// <summary>
        ///   Tells whether the current implemented algorithm is capable of
        ///   handling tile sets with non-uniform tile image sizes.
        /// </summary>
        /// <remarks>
        ///   A tile set may contain tiles of different sizes and that can be useful
        ///   in some circumstances. When the images are acquired from a microscope,
        ///   the size of the edge tiles from the tile set can differ from the rest
        ///   since the scanning bounds are usually not even dividable into the tile size.
        /// </remarks>
        [Category("Capabilities")]
        [Description("If true, this implemention supports sparse tile sets")]
        public abstract bool SupportsNonUniformTileSizes { get; }


        /// <summary>
        ///   Returns a human readable name for the particular implementation.
        /// </summary>
        /// <remarks>
        ///   Unless overrided this returns the concrete implementation's type's name.
        ///   If set for example in a Property Browser widget the operation should be
        ///   easily identifiable from this property.
        /// </remarks>
        [Browsable(true)]
        public virtual string DisplayName {
            get {
                return GetType().Name;
            }
        }


        /// <summary>
        ///   Accessor property for setting the tile set to be used by the optimizer.
        /// </summary>
        public TileSet TileSet
        {
            get {
                return tileSet;
            }
            set {
                // Setters throw while an operation runs, so the tile set, registrations and
                // provider stay fixed for the whole run.
                ThrowIfTryingToSetPropertyWhenRunning("TileSet");
                tileSet = value;
                // The hook runs after the field is assigned, so overrides can read the new
                // TileSet.
                OnNewTileSet();
            }
        }


        /// <summary>
        ///   Accessor property for setting the tile registrations to be used by the optimizer.
        /// </summary>
        public TileRegistrationCollection TileRegistrations
        {
            get {
                return tileRegistrations;
            }
            set {
                ThrowIfTryingToSetPropertyWhenRunning("TileRegistrations");
                tileRegistrations = value;
                OnNewTileRegistrations();
            }
        }


        /// <summary>
        ///   This method is called every time a new tile set is set into the
        ///   optimizer, in case an override needs to run some code.
        /// </summary>
        protected virtual void OnNewTileSet()
        {}


        /// <summary>
        ///   This method is called every time a new tile registration is set into
        ///   the optimizer, in case an override needs to run some code.
        /// </summary>
        protected virtual void OnNewTileRegistrations()
        {}


        /// <summary>
        ///   Accessor property for setting the tile image provider.
        /// </summary>
        /// <remarks>
        ///   Some implementations may require a tile image factory that behaves
        ///   in a certain fashion. If an implementation is ok without an external
        ///   provider it will create an internal factory.
        /// </remarks>
        [Browsable(false)]
        public ITileImageFactory TileImageProvider
        {
            get {
                return tileImageProvider;
            }
            set {
                ThrowIfTryingToSetPropertyWhenRunning("TileImageProvider");
                tileImageProvider = value;
            }
        }
        private ITileImageFactory tileImageProvider;


        /// <summary>
        ///   Request to abort an ongoing operation.
        /// </summary>
        /// <remarks>
        ///   Doesn't block. Also know that if the algorithm for some reason
        ///   has a monolithic block of code, the request cannot be honoured
        ///   until that block is completed (not tipically in these fragment-wise
        ///   algorithms though).
        /// </remarks>
        public void Abort()
        {
            // This only sets the flag. The tile loop checks it before each tile, so the current
            // tile finishes first. Starting an operation clears the flag, so an Abort issued
            // before a run starts has no effect on that run.
            logger.LogInformation("Abort");
            lock (syncLock)
            {
                shouldAbort = true;
            }
        }


        /// <summary>
        ///   Returns true if an operation is currently ongoing.
        /// </summary>
        public bool IsRunning {
            get { return isRunning; }
        }


        /// <summary>
        ///  Event that notifies when an algorithm will start doing some work.
        /// </summary>
        public event EventHandler ProcessingStarted;


        /// <summary>
        ///  Event that notifies when an algorithm has finished doing its work.
        /// </summary>
        public event EventHandler ProcessingEnded;


        /// <summary>
        ///  Eevent that notifies some algorithms when there's a progress
        ///  report accompanied by a status message.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;


        /// <summary>
        ///   Resets the internal state of the concrete algorithm.
        /// </summary>
        /// <remarks>
        ///   This method can be overrided if an implementation needs to reuse
        ///   the same instance of the TileSetWorker to do a bunch of work and
        ///   each operation is independent from the others. If the implementation
        ///   is well behaved and doesn't maintain any kind of hidden state nothing
        ///   needs to be done. <br />
        ///   To perform a clean deletion of any locked resources the concrete
        ///   implementer should use the <see cref="IDisposable"/> interface.
        /// </remarks>
        public void Reset()
        {
            // Only the base running flag is checked. This guarantees that ResetInternals is never
            // called during an operation.
            if (IsRunning) {
                throw new InvalidOperationException("TileSetWorker is still running; abort first");
            }

            ResetInternals();
        }


        protected virtual void ResetInternals()
        {}


        /// <summary>
        ///   Switch to specify whether and how to continue operation in case of error
        /// </summary>
        [Category("Diagnostics")]
        [Description("Switch to specify whether and how to continue operation in case of error")]
        public ExceptionHandlingMode ErrorHandlingMode { get; set; }


        protected TileSetWorker(ILogger<TileSetWorker> logger)
            : this(null, logger)
        {}


        /// <summary>
        ///   A base constructor that only sets the generic parameter.
        /// </summary>
        /// <param name="tileSet">The tile set to be processed by this algorithm</param>
        protected TileSetWorker(TileSet tileSet, ILogger<TileSetWorker> logger)
        {
            this.tileSet = tileSet;
            this.logger = logger;
            // In the default mode the first tile error ends ProcessTileSet with an exception.
            this.ErrorHandlingMode = ExceptionHandlingMode.ReThrow;
        }


        /// <summary>
        ///   Processes just one tile of the image as defined by the implemented
        ///   algorithm's logic.
        /// </summary>
        /// <param name="tileToProcess">
        ///   The tile to be processed; must belong to the <see cref="TileSet"/> setup.
        /// </param>
        /// <param name="parameters">Any number of input parameters needed by a particular implementation</param>
        protected void ProcessSingleTile(Tile tileToProcess, params object[] parameters)
        {
            logger.LogInformation("ProcessSingleTile, {tile}, {parameters}", tileToProcess, parameters);

            try {
                // Preconditions run before the running state is entered. A failure here leaves
                // IsRunning false and raises neither ProcessingStarted nor ProcessingEnded.
                ProcessSingleTileCheckDefaultPreconditions(tileToProcess);
                ProcessSingleTileCheckPreconditions(tileToProcess, parameters);
            }
            catch (Exception e) {
                logger.LogError(e, "ProcessSingleTile, message: {message}", "Preconditions failed");
                throw;
            }

            // This throws if another operation is running. The finally below that clears the
            // running state is only reached once this call has succeeded.
            SetStateProcessBegin();
            try {
                ProcessSingleTileExecute(tileToProcess, parameters);
            }
            catch (Exception e) {
                logger.LogError(e, "ProcessSingleTile, message: {message}", "Error processing tile");
                throw;
            }
            finally {
                SetStateProcessEnded();
            }
        }


        private void ProcessSingleTileCheckDefaultPreconditions(Tile tileToProcess)
        {
            ThrowIfNullTile(tileToProcess);
            ThrowIfNonUniformTileInUniformSet(tileToProcess);
        }


        /// <summary>
        ///   Hook that allows implementers to check preconditions when ProcessSingleTile
        ///   is called without duplicating the universal default ones.
        /// </summary>
        /// <param name="tile">The tile to be processed</param>
        /// <param name="parameters">The set of any concrete implementation's parameters</param>
        protected virtual
        void ProcessSingleTileCheckPreconditions(Tile tile, params object[] parameters)
        {}


        /// <summary>
        ///   Hook that allows implementers to specify what to do on a tile basis.
        /// </summary>
        /// <param name="tile">The tile to be processed</param>
        /// <param name="parameters">The set of any concrete implementation's parameters</param>
        protected abstract void ProcessSingleTileExecute(Tile tile, params object[] parameters);


        /// <summary>
        ///   Applies the implementing algorithm to each tile in the tile set.
        /// </summary>
        /// <remarks>
        ///   This method, when called from a base class (e.g. <see cref="TileSetWorkerRunner"/>)
        ///   is expected to run asynchronously and communicate the results when completed. So,
        ///   don't exclusively trust a <c>NullReferenceException</c> to be perfectly able to inspect
        ///   incomplete or aborted results.
        /// </remarks>
        /// <returns>
        ///   Output results that indicate the inferred tile set ordering (row-based,
        ///   column-based, snake pattern, etc.) and also the list of tiles that either
        ///   failed processing or triggered errors on a given step. Always check if this
        ///   is <c>null</c> just in case.
        /// </returns>
        /// <param name="parameters">Tile set processing parameters such as a specification of the particular ordering.</param>
        protected TileSetWorkerResults ProcessTileSet(params object[] parameters)
        {
            logger.LogInformation("ProcessTileSet, {parameters}", parameters);

            // Preconditions are checked before entering the running state, so a failure raises no
            // events and sends no progress.
            ProcessTileSetHandlePreconditions(parameters);

            SetStateProcessBegin();
            UpdateProgressProcessBegin();

            // The results are created before the try, so the finally can always report on them,
            // even when the iterator or Prepare throws.
            var results = new TileSetWorkerResults();
            try {
                // The iterator is obtained inside the try, so a failure here still leaves the
                // running state. Such exceptions are not recorded in results.
                TileSetIterator tileSetIterator = ProcessTileSetGetIterator(parameters);
                logger.LogInformation("ProcessTileSetPrepare, {parameters}", parameters);
                ProcessTileSetPrepare(parameters);
                ProcessTileSetDoIterations(tileSetIterator, results, parameters);
                logger.LogInformation("ProcessTileSetComplete, {parameters}", parameters);
                ProcessTileSetComplete(results, parameters);
            }
            finally {
                SetStateProcessEnded();
                logger.LogInformation("ProcessTileSet, {parameters}", parameters);
                // This runs after ProcessingEnded, so listeners get the final progress only once
                // IsRunning is already false.
                UpdateProgressProcessEnded(results);
            }

            return results;
        }


        private void ProcessTileSetHandlePreconditions(object[] parameters)
        {
            try {
                ProcessTilesetCheckDefaultPreconditions();
                ProcessTileSetCheckPreconditions(parameters);
            }
            catch (Exception e) {
                logger.LogError(e, "ProcessTileSetHandlePreconditions, {message}", "Preconditions not met");
                throw;
            }
        }


        private void ProcessTilesetCheckDefaultPreconditions()
        {
            ThrowIfNoTileSet();
            ThrowOnSparseTileSetIfNotSupported();
            ThrowOnNonUniformTileSetIfNotSupported();
        }


        /// <summary>
        ///   This method can be implemented to perform algorithm dependent checks
        ///   on the input parameters before starting any work.
        /// </summary>
        /// <param name="parameters">The set of any concrete implementation's parameters</param>
        protected virtual
        void ProcessTileSetCheckPreconditions(params object[] parameters)
        {}


        /// <summary>
        ///   This method can be implemented by a concrete algorithm to setup
        ///   any data structures required for the tile set processing.
        /// </summary>
        /// <param name="parameters">The set of any concrete implementation's parameters</param>
        protected virtual
        void ProcessTileSetPrepare(params object[] parameters)
        {}


        private void ProcessTileSetDoIterations(TileSetIterator tileSetIterator, TileSetWorkerResults results, params object[] parameters)
        {
            logger.LogInformation("ProcessTileSetDoIterations");

            // The result starts as Success and is downgraded below to Aborted or Error. Tiles
            // whose step returns false leave it as Success.
            results.ExecutionResult = TileSetWorkerResults.OperationResult.Success;
            foreach (Tile currentTile in tileSetIterator)
            {
                // The flag is checked before the tile is started, so an aborted tile is neither
                // processed nor counted in NumberOfProcessedTiles.
                if (ShouldAbort)
                {
                    results.ExecutionResult = TileSetWorkerResults.OperationResult.Aborted;
                    logger.LogInformation("ProcessTileSetDoIterations: Aborted.");
                    return;
                }

                try
                {
                    logger.LogInformation("Iteration #{currentIteration}, Tile {tileId}", tileSetIterator.CurrentIteration, GetTileId(currentTile));

                    // A false return marks the tile as failed without raising an error, so the run
                    // can still end as Success.
                    if (!ProcessTileSetDoIterationStep(tileSetIterator, parameters))
                    {
                        results.FailedTiles.Add(currentTile);
                        logger.LogInformation("ProcessTileSetDoIterations: Tile {tileId} failed", GetTileId(currentTile));
                    }
                }
                catch (Exception ex)
                {
                    // Each error overwrites results.Exception. With CatchAndContinue only the last
                    // exception is kept, while ErroredTiles holds every non-null tile.
                    CollectErrorResults(tileSetIterator.CurrentTileKey, results, currentTile, ex);
                    logger.LogError(ex, "ProcessTileSetDoIterations: Error on tile {tileId}", GetTileId(currentTile));

                    if (ErrorHandlingMode == ExceptionHandlingMode.ReThrow)
                    {
                        // The thrown exception wraps results.Exception, which is already a
                        // TileSetWorkerException for this tile.
                        throw new TileSetWorkerException(tileSetIterator.CurrentTileKey.Row, tileSetIterator.CurrentTileKey.Column, "Error processing tile", results.Exception);
                    }
                    if (ErrorHandlingMode == ExceptionHandlingMode.CatchAndStop)
                    {
                        // Returning from the catch still runs the finally, so the errored tile is
                        // counted and ExecutionResult stays Error.
                        return;
                    }
                }
                finally
                {
                    // Successful, failed and errored tiles are all counted here, including the
                    // tile that triggers a rethrow.
                    ++results.NumberOfProcessedTiles;
                }
            }
        }


        private bool ProcessTileSetDoIterationStep(TileSetIterator iterator, object[] parameters)
        {
            // The begin report precedes the checks, and the done report is only sent when the step
            // returns. A throwing step therefore leaves the last progress at the begin percentage.
            UpdateProgressStepBegin(iterator);

            Tile tile = iterator.Current;
            // A null or wrongly sized tile throws here and is handled by the caller's error mode
            // like any other tile error.
            ThrowIfNullTile(tile);
            ThrowIfNonUniformTileInUniformSet(tile);

            bool result = ProcessTileSetIterationStep(tile, parameters);

            UpdateProgressStepDone(iterator);

            return result;
        }


        private static void CollectErrorResults(TileKey errorTileIndex, TileSetWorkerResults results, Tile tile, Exception ex)
        {
            results.ExecutionResult = TileSetWorkerResults.OperationResult.Error;
            results.Exception = WrapIfNotTilesetWorkerException(errorTileIndex, tile, ex);
            // A null tile cannot be listed, but its error still sets the result and the exception.
            if (tile != null) 
            {
                results.ErroredTiles.Add(tile);
            }
        }


        private static TileSetWorkerException WrapIfNotTilesetWorkerException(TileKey errorTileIndex, Tile errorTile, Exception ex)
        {
            // An existing TileSetWorkerException passes through unchanged. It keeps the row and
            // column it was created with rather than the iterator key.
            TileSetWorkerException ret = ex as TileSetWorkerException;
            if (ret == null)
            {
                ret = new TileSetWorkerException(errorTileIndex.Row, errorTileIndex.Column, ex, errorTile);
            }
            return ret;
        }


        /// <summary>
        ///   This method allows concrete implementations to check on the
        ///   results of the entire algorithm execution before giving out the
        ///   results from
        /// </summary>
        /// <param name="results">
        ///   An instance of <see cref="TileSetWorkerResults"/> where the
        ///   implementation is expected to store the outcomes of the work.
        /// </param>
        /// <param name="parameters">The set of any concrete implementation's parameters</param>
        protected virtual
        void ProcessTileSetComplete(TileSetWorkerResults results, params object[] parameters)
        {}


        /// <summary>
        ///   Method that performs the actual processing of a tile in the context
        ///   of the tile set.
        /// </summary>
        /// <remarks>
        ///   For example, a tile may need to be offset by a particular amount
        ///   (determined by a concrete implementation algorithm) relative to the
        ///   tile it overlaps the most and that will update the registration
        ///   collection.
        /// </remarks>
        /// <param name="tile">The tile to be processed</param>
        /// <param name="parameters">The set of any concrete implementation's parameters</param>
        protected abstract
        bool ProcessTileSetIterationStep(Tile tile, params object[] parameters);


        /// <summary>
        ///   Method that returns the iterator to be used for the main loop of
        ///   <see cref="ProcessTileSet"/>.
        /// </summary>
        /// <param name="parameters">The set of specific implementation parameters</param>
        /// <remarks>
        ///   The reason why this is needed is because sometimes implementations need
        ///   the concrete iterated tiles to be specified in parameters. In this way
        ///   we can promote re-usage of the error recovery model that is common to all.
        /// </remarks>
        protected abstract
        TileSetIterator ProcessTileSetGetIterator(params object[] parameters);


        /// <summary>
        ///   Sends a progress message when the processing of a set of tiles starts.
        /// </summary>
        private void UpdateProgressProcessBegin()
        {
            OnProgressChanged(0, GetProgressMessageProcessBegin());
        }


        /// <summary>
        ///   Sends a progress message when the processing of a set of tiles is done.
        /// </summary>
        private void UpdateProgressProcessEnded(TileSetWorkerResults results)
        {
            // An Error result sends no closing progress report.
            if (results.ExecutionResult == TileSetWorkerResults.OperationResult.Success)
            {
                OnProgressChanged(100, GetProgressMessageProcessComplete());
            }
            if (results.ExecutionResult == TileSetWorkerResults.OperationResult.Aborted)
            {
                // The last percentage is kept and the last message is extended, e.g. "Processing
                // tile [3,2]... Aborted".
                OnProgressChanged(lastProgressMessage + " Aborted");
            }
        }


        /// <summary>
        ///   Sends a progress message when a single image is ready to be processed.
        /// </summary>
        private void UpdateProgressStepBegin(TileSetIterator iterator)
        {
            string message = GetProgressMessageIterationStepBegin(iterator.CurrentRow, iterator.CurrentColumn, iterator.Current);

            // With 8 iterations, iteration 2 reports 100*2/8 = 25.
            int percentage = CalcProgressPercentage(iterator.CurrentIteration, iterator.TotalNumberOfIterations);

            OnProgressChanged(percentage, message);
        }


        /// <summary>
        ///   Sends a progress message when an image is done processing.
        /// </summary>
        private void UpdateProgressStepDone(TileSetIterator iterator)
        {
            string message = GetProgressMessageIterationStepComplete(iterator.CurrentRow, iterator.CurrentColumn, iterator.Current);

            // The full sub-step adds 100/8 = 12 (integer division) to 25, so a finished step
            // reports 37.
            int percentage = CalcProgressPercentage(iterator.CurrentIteration, iterator.TotalNumberOfIterations, 100);

            OnProgressChanged(percentage, message);
        }


        /// <summary>
        ///   Returns a string for the progress message that will be sent
        ///   when the processing of an entire tile set has started.
        /// </summary>
        /// <returns>The message To Be Reported</returns>
        protected virtual string GetProgressMessageProcessBegin()
        {
            return string.Format("Processing tile set...");
        }


        /// <summary>
        ///   Returns a string for the progress message that will be sent
        ///   when the processing of an entire tile set has ended.
        /// </summary>
        /// <returns>The message To Be Reported</returns>
        protected virtual string GetProgressMessageProcessComplete()
        {
            return string.Format("Done.");
        }


        /// <summary>
        ///   Returns a string for the progress message that will be sent
        ///   when the processing of a tile has started.
        /// </summary>
        /// <param name="row">The 0-based tile's row</param>
        /// <param name="column">The 0-based tile's column</param>
        /// <param name="tile">
        ///   The concrete corresponding tile (this is passed to allow
        ///   implementations to report messages about e.g. some exception occurrence).
        /// </param>
        /// <returns>The message To Be Reported</returns>
        protected virtual string
        GetProgressMessageIterationStepBegin(int row, int column, Tile tile)
        {
            // Row and column are shown 1-based.
            return String.Format("Processing tile [{0},{1}]...", row + 1, column + 1);
        }


        /// <summary>
        ///   Sends a progress message when an image is done processing.
        /// </summary>
        /// <param name="row">The 0-based tile's row</param>
        /// <param name="column">The 0-based tile's column</param>
        /// <param name="tile">
        ///   The concrete corresponding tile (this is passed to allow
        ///   implementations to report messages about e.g. some exception occurrence).
        /// </param>
        /// <returns>The message To Be Reported</returns>
        protected virtual string
        GetProgressMessageIterationStepComplete(int row, int column, Tile tile)
        {
            return String.Format("Processed tile [{0},{1}].", row + 1, column + 1);
        }


        private static string GetTileId(Tile tile)
        {
            // Null is tolerated because this is used in log messages for tiles that may have
            // failed the null check.
            return tile == null ? "null" : String.Format("[{0},{1}]", tile.Row, tile.Column);
        }


        /// <summary>
        ///   Sets the internal state into running and calls the <see cref="OnProcessingStarted"/> method.
        /// </summary>
        private void SetStateProcessBegin()
        {
            try
            {
                // The check and the set happen under one lock, so two concurrent starts cannot
                // both enter the running state.
                lock (syncLock)
                {
                    ThrowIfTryingToStartOperationWhenRunning();
                    isRunning = true;
                    // Clearing the flag here discards any abort request made before this operation
                    // began.
                    shouldAbort = false;
                }
                // The event is raised after the lock is released, so Abort or ShouldAbort calls
                // from other threads are not blocked while handlers run. TileSetWorkerRunner
                // relies on this event to learn that work has actually started.
                OnProcessingStarted();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SetStateProcessBegin, {message}", "Cannot enter running state");
                throw;
            }
        }


        /// <summary>
        ///   Calls the <see cref="OnProcessingEnded"/> method, unsets the running flag and deallocates lock objects.
        /// </summary>
        private void SetStateProcessEnded()
        {
            try
            {
                lock (syncLock)
                {
                    // The flag is cleared before ProcessingEnded is raised, so handlers see
                    // IsRunning false and may start a new operation.
                    this.isRunning = false;
                }
                OnProcessingEnded();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SetStateProcessEnded, {message}", "Cannot leave running state");
                throw;
            }
        }
                

        protected bool ShouldAbort {
            get {
                lock (syncLock) {
                    return shouldAbort;
                }
            }
        }


        /// <summary>
        /// This wraps only the running state and its events. It does no precondition checks and
        /// sends no progress reports, and operation exceptions propagate after the state is
        /// cleared.
        /// </summary>
        protected void RunStateSafeTileOperation(StateSafeOperationDelegate operation)
        {
            SetStateProcessBegin();
            try {
                operation();
            }
            finally {
                SetStateProcessEnded();
            }
        }


        private void OnProcessingStarted()
        {
            ProcessingStarted?.Invoke(this, new EventArgs());
        }


        private void OnProcessingEnded()
        {
            ProcessingEnded?.Invoke(this, new EventArgs());
        }


        protected void OnProgressChanged(string progressMessage)
        {
            // The previous percentage is kept; only the message changes.
            lastProgressMessage = progressMessage;
            OnProgressChanged(new ProgressChangedEventArgs(lastProgress, progressMessage));
        }


        protected void OnProgressChanged(int percentage, string progressMessage)
        {
            lastProgress = percentage;
            lastProgressMessage = progressMessage;
            OnProgressChanged(new ProgressChangedEventArgs(percentage, progressMessage));
        }


        protected void OnProgressChanged(int percentage)
        {
            // The previous message is kept; only the percentage changes.
            lastProgress = percentage;
            OnProgressChanged(new ProgressChangedEventArgs(percentage, lastProgressMessage));
        }


        private void OnProgressChanged(ProgressChangedEventArgs ev)
        {
            ProgressChanged?.Invoke(this, ev);
        }


        private static int CalcProgressPercentage(int stepsDone, int totalSteps)
        {
            // totalSteps must be nonzero. Integer division truncates, e.g. 1 of 3 steps gives 33.
            return 100 * stepsDone / totalSteps;
        }


        private static int CalcProgressPercentage(int stepsDone, int totalSteps, int subProgressPercentage)
        {
            int progress = CalcProgressPercentage(stepsDone, totalSteps);
            // The sub-step share is scaled to one step, e.g. 100 over 4 steps adds 25.
            if (subProgressPercentage > 0)
            {
                progress += subProgressPercentage / totalSteps;
            }
            return progress;
        }


        private void ThrowIfTryingToStartOperationWhenRunning()
        {
            if (IsRunning)
            {
                throw new System.InvalidOperationException("Cannot start operation when other operation is running.");
            }
        }


        private void ThrowIfTryingToSetPropertyWhenRunning(string propName)
        {
            if (IsRunning)
            {
                throw new System.InvalidOperationException(String.Format("Cannot set property {0} when running an operation.", propName));
            }
        }


        protected void ThrowIfNoTileSet()
        {
            if (TileSet == null)
            {
                throw new System.InvalidOperationException("The tile set cannot be null");
            }
        }


        protected void ThrowIfNoTileRegistrations()
        {
            if (TileRegistrations == null)
            {
                throw new System.InvalidOperationException("No tile registrations have been assigned");
            }
        }


        protected void ThrowOnSparseTileSetIfNotSupported()
        {
            if (!SupportsSparseSets)
            {
                ThrowIfSparseTileSet();
            }
        }

        protected void ThrowIfSparseTileSet()
        {
            // TileSet must be non-null here. The default precondition checks call ThrowIfNoTileSet
            // first.
            if (TileSet.IsSparse)
            {
                throw new System.NotSupportedException("Sparse tile sets are not supported by this implementation.");
            }
        }


        protected void ThrowIfNullTile(Tile tile)
        {
            if (tile == null)
            {
                throw new System.ArgumentNullException(nameof(tile), "A tile cannot be null.");
            }
        }


        protected void ThrowOnNonUniformTileSetIfNotSupported()
        {
            if (!SupportsNonUniformTileSizes)
            {
                ThrowIfNonUniformTileSet();
            }
        }


        protected void ThrowIfNonUniformTileSet()
        {
            if (!TileSet.HasUniformTileSizes)
            {
                throw new System.NotSupportedException("Non-uniform tile sizes are not supported by this implementation.");
            }
        }


        protected void ThrowIfNonUniformTileInUniformSet(Tile tile)
        {
            // A null tile is left to ThrowIfNullTile, which runs before this check.
            if (tile == null)
            {
                return;
            }
            // The size is compared only when the set reports uniform sizes, so non-uniform sets
            // accept any tile size.
            if (TileSet.HasUniformTileSizes && TileSet.TileSize != tile.ImageSize)
            {
                throw new System.ArgumentException("The tile size does not match the TileSet's uniform tile size.");
            }
        }

    }
}
