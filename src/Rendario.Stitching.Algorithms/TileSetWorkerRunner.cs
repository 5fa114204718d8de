/*
 * Runs a work delegate against an ITileSetWorker on a background thread, and lets callers wait for
 * the work to start, end or abort, or for a polled condition to hold. RunAsync claims the running
 * flag under syncLock, resets the three ManualResetEvents and starts the thread. It then blocks
 * until the worker raises ProcessingStarted, the work throws, or the thread completes. The thread
 * stores results and any exception in ManageStateDone, raises WorkerEnded, and then sets
 * workThreadCompletedEvent, which the wait methods block on. A second RunAsync while a run is
 * active throws.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Rendario.Stitching.Types;


namespace Rendario.Stitching.Algorithms
{
    /// <summary>
    ///   This class is capable of running a certain operation asynchronously from the calling
    ///   thread, be it from the instance that did the method call or from any other one.
    /// </summary>
    /// <remarks>
    ///   This exists to give the capability, to other wrappers and processes (e.g.
    ///   further extending this or in the future a server for remote-like calling)
    ///   to call the operation in a non-blocking and safe way e.g. the thread itself
    ///   checks for the proper life cycle (i.e. call the operation only once and
    ///   remains unblocked until the operation completes and thus properly locks the
    ///   TileSetWorker's thread-local storage from further unwanted changes).
    /// </remarks>
    public class TileSetWorkerRunner : IDisposable
    {
        /// <summary>
        /// Polled by WaitUntilConditionMet until it returns true.
        /// </summary>
        public delegate bool ConditionCheckDelegate();
        /// <summary>
        /// The work run on the thread. A null return makes the ExecutionResult read throw inside
        /// the try, so it ends up as an Error result with WorkerException set.
        /// </summary>
        public delegate TileSetWorkerResults TileSetWorkDelegate();


        /// <summary>
        /// Null until a run finishes, cleared again by RunAsync, and written only by
        /// ManageStateDone under syncLock.
        /// </summary>
        private TileSetWorkerResults workResults;
        private Thread workerThread;
        /// <summary>
        /// True from ManageRunningState until ManageStateDone, covering the whole thread lifetime.
        /// </summary>
        private volatile bool isRunning;
        /// <summary>
        /// Set true only by the start listener, once the worker has raised ProcessingStarted during
        /// this run.
        /// </summary>
        private volatile bool workStartSuccessfully;
        /// <summary>
        /// Kept in a field so the same delegate instance can be unsubscribed both by itself and by
        /// the thread's finally block.
        /// </summary>
        private EventHandler startListener;
        private bool disposed;


        public bool IsRunning {
            get {
                lock (syncLock)
                {
                    return isRunning;
                }
            }
        }


        public ITileSetWorker TileSetWorker { get; private set; }


        /// <summary>
        /// Milliseconds slept between condition checks; the constructor sets 10.
        /// </summary>
        public int ConditionCheckPollingInterval { get; set; }


        /// <summary>
        /// When false, the per-run stopwatch is never started, so ExecutionTime reads zero.
        /// </summary>
        public bool EnableProfiling { get; set; }


        /// <summary>
        /// Holds results.Exception when the work reports Error, or the exception the work threw;
        /// RunAsync clears it.
        /// </summary>
        public Exception WorkerException { get; set; }


        public bool HasException
        {
            get {
                return WorkerException != null;
            }
        }


        /// <summary>
        /// Raised from inside the worker's ProcessingStarted handler, on whichever thread raises
        /// that event.
        /// </summary>
        public event EventHandler WorkerStarted;


        /// <summary>
        /// Raised on the runner thread after ManageStateDone, so handlers already see IsRunning
        /// false and the results stored.
        /// </summary>
        public event EventHandler WorkerEnded;


        public TimeSpan ExecutionTime
        {
            get {
                return timeProfiler.Elapsed;
            }
        }


        public TileSetWorkerRunner(ITileSetWorker tileSetWorker)
        {
            this.TileSetWorker = tileSetWorker;
            ConditionCheckPollingInterval = 10;
        }


        private void OnWorkerStarted()
        {
            WorkerStarted?.Invoke(this, new EventArgs());
        }


        private void OnWorkerEnded()
        {
            WorkerEnded?.Invoke(this, new EventArgs());
        }


        /// <summary>
        /// Returns true only if the worker signalled ProcessingStarted. If the work throws before
        /// that, for example in a precondition check, workFailedEvent wakes the caller, which gets
        /// false with WorkerException set.
        /// </summary>
        public bool RunAsync(TileSetWorkDelegate workMethod)
        {
            ManageRunningState();

            workResults = null;
            WorkerException = null;
            workStartSuccessfully = false;
            workerThread = CreateWorkerThread(workMethod);
            // Resetting before Start keeps signals left from a previous run from releasing WaitAny
            // at once.
            workHasStartedEvent.Reset();
            workFailedEvent.Reset();
            workThreadCompletedEvent.Reset();
            workerThread.Start();

            // No timeout: the caller stays blocked until the first of the three signals.
            WaitHandle.WaitAny(new WaitHandle[] { workHasStartedEvent, workFailedEvent, workThreadCompletedEvent });

            return workStartSuccessfully;
        }


        private void ManageRunningState()
        {
            lock (syncLock)
            {
                if (isRunning)
                {
                    throw new InvalidOperationException("Cannot start new worker operation when another request is still running");
                }
                isRunning = true;
            }

            // If the worker itself is already busy, the runner's claim is released before throwing
            // so the runner stays usable.
            if (TileSetWorker.IsRunning)
            {
                lock (syncLock)
                {
                    isRunning = false;
                }
                throw new InvalidOperationException("Cannot start new worker operation when tile set worker is already running");
            }
        }


        private Thread CreateWorkerThread(TileSetWorkDelegate workMethod)
        {
            return new Thread(
                () => {
                    // A fresh stopwatch per run makes ExecutionTime cover only the latest run.
                    timeProfiler = new Stopwatch();
                    if (EnableProfiling)
                    {
                        timeProfiler.Start();
                    }

                    TileSetWorkerResults results = null;

                    // Subscribed before workMethod runs so the start notification cannot be
                    // missed.
                    AssignTemporaryListenerToNotifyActualStart();

                    try {
                        results = workMethod();

                        // An Error outcome reported through the results surfaces in
                        // WorkerException without throwing; Success and Aborted leave it null.
                        if(results.ExecutionResult == TileSetWorkerResults.OperationResult.Error)
                        {
                            WorkerException = results.Exception;
                        }
                    }
                    catch (Exception ex) {
                        WorkerException = ex;
                        // When workMethod threw, results is still null here, so an Error result is
                        // built; GetWorkResults then returns a non-null result after any throw.
                        results = AssureNonNullErrorResults(results);
                        // Wakes RunAsync when the failure happens before the start signal.
                        workFailedEvent.Set();
                    }
                    finally {
                        // Removes the listener when ProcessingStarted never fired, so it cannot
                        // trigger during a later run.
                        TileSetWorker.ProcessingStarted -= startListener;
                        if (EnableProfiling)
                        {
                            timeProfiler.Stop();
                        }
                        // State is stored before WorkerEnded and before the completion event, so
                        // woken waiters read the final results.
                        ManageStateDone(results);
                        OnWorkerEnded();
                        workThreadCompletedEvent.Set();
                    }
                }) { IsBackground = true };
        }


        private TileSetWorkerResults AssureNonNullErrorResults(TileSetWorkerResults results)
        {
            if (results == null)
            {
                results = new TileSetWorkerResults(TileSetWorkerResults.OperationResult.Error, 0);
            }
            return results;
        }


        private void AssignTemporaryListenerToNotifyActualStart()
        {
            // Removes itself on first call so only the run's first ProcessingStarted counts. The
            // flag is set before the event so RunAsync reads true when woken.
            startListener = (a, b) => {
                TileSetWorker.ProcessingStarted -= startListener;
                workStartSuccessfully = true;
                OnWorkerStarted();
                workHasStartedEvent.Set();
            };

            TileSetWorker.ProcessingStarted += startListener;
        }


        private void ManageStateDone(TileSetWorkerResults results)
        {
            lock (syncLock)
            {
                workResults = results;
                isRunning = false;
            }
        }


        /// <summary>
        /// Blocks without a time limit and always reports true.
        /// </summary>
        public bool AbortSynchronously()
        {
            AbortAsynchronously();
            WaitUntilAborted();
            return true;
        }


        /// <summary>
        /// Returns false when the run has not ended within the timeout; the abort request has still
        /// been issued.
        /// </summary>
        public bool AbortSynchronously(int timeOutInMs)
        {
            AbortAsynchronously();
            try {
                WaitUntilAborted(timeOutInMs);
            }
            catch (TimeoutException) {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Issues the abort request from a separate background thread so the caller returns
        /// immediately without waiting on the worker's Abort.
        /// </summary>
        public void AbortAsynchronously()
        {
            new Thread(
                () => {
                    TileSetWorker.Abort();
                }) { IsBackground = true }.Start();
        }


        /// <summary>
        /// Throws while a run is active; returns null if no run has completed.
        /// </summary>
        public TileSetWorkerResults GetWorkResults()
        {
            if (IsRunning)
            {
                throw new InvalidOperationException("Results not available yet, operation still running");
            }
            return workResults;
        }


        /// <summary>
        /// Throws TimeoutException on expiry like WaitForWorkResults, but discards the results.
        /// </summary>
        public void WaitUntilWorkEnded(int timeOutInMs)
        {
            WaitForWorkResults(timeOutInMs);
        }


        public TileSetWorkerResults WaitForWorkResults()
        {
            // -1 makes WaitOne wait without a time limit.
            return WaitForWorkResults(-1);
        }


        public TileSetWorkerResults WaitForWorkResults(int timeOutInMs)
        {
            // The completion event stays set until the next RunAsync, so repeated waits after a
            // run return at once.
            if (!workThreadCompletedEvent.WaitOne(timeOutInMs))
            {
                throw new TimeoutException(String.Format("Work did not complete within {0} ms", timeOutInMs));
            }
            return workResults;
        }


        public void WaitUntilAborted()
        {
            WaitUntilAborted(-1);
        }


        public void WaitUntilAborted(int timeOutInMs)
        {
            // Returns immediately when no run is active.
            if (!IsRunning)
            {
                return;
            }

            if (!workThreadCompletedEvent.WaitOne(timeOutInMs))
            {
                throw new TimeoutException(String.Format("Work operation did not abort within {0} ms", timeOutInMs));
            }
        }


        public void WaitUntilConditionMet(ConditionCheckDelegate conditionCheckMethod)
        {
            WaitUntilConditionMet(conditionCheckMethod, -1);
        }


        /// <summary>
        /// A background thread polls the condition every ConditionCheckPollingInterval ms and sets
        /// a local event when it holds. On timeout the checker thread is aborted and joined before
        /// TimeoutException is thrown.
        /// </summary>
        public void WaitUntilConditionMet(ConditionCheckDelegate conditionCheckMethod, int timeOutInMs)
        {
            using ManualResetEvent conditionMetEvent = new ManualResetEvent(false);

            Thread conditionChecker = new Thread(
                () => {
                    while (!conditionCheckMethod())
                    {
                        Thread.Sleep(ConditionCheckPollingInterval);
                    }
                    conditionMetEvent.Set();
                });
            conditionMetEvent.Reset();
            conditionChecker.IsBackground = true;
            conditionChecker.Start();

            if (!conditionMetEvent.WaitOne(timeOutInMs))
            {
                conditionChecker.Abort();
                conditionChecker.Join();
                throw new TimeoutException(String.Format("Condition was not met within {0} ms", timeOutInMs));
            }
        }


        /// <summary>
        /// The thread of the latest RunAsync, or null after KillRunnerThread.
        /// </summary>
        public Thread GetRunnerThread()
        {
            return workerThread;
        }


        public void KillRunnerThread()
        {
            if (workerThread != null && workerThread.IsAlive)
            {
                Thread wt = workerThread;
                workerThread = null;
                wt.Abort();
            }
            workerThread = null;
        }

              
        /// <summary>
        /// The disposed flag makes repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if(!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }


        /// <summary>
        /// Only the disposing path releases the three events; the finalizer path releases nothing.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                workFailedEvent.Dispose();
                workFailedEvent = null;

                workHasStartedEvent.Dispose();
                workHasStartedEvent = null;

                workThreadCompletedEvent.Dispose();
                workThreadCompletedEvent = null;
            }
        }


        ~TileSetWorkerRunner()
        {
            OnDispose(false);
        }


        private readonly object syncLock = new object();
        private ManualResetEvent workHasStartedEvent   = new ManualResetEvent(false);
        private ManualResetEvent workFailedEvent       = new ManualResetEvent(false);
        private ManualResetEvent workThreadCompletedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Replaced by a new stopwatch at the start of each run.
        /// </summary>
        private Stopwatch timeProfiler = new Stopwatch();  // temporary profiler
    }
}
