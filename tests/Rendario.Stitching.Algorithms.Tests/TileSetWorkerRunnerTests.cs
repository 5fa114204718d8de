/*
 * Tests drive TileSetWorkerRunner with a real BorderOverlapAligner over a 2 x 3 grid cut from a
 * texture. They cover a normal run, a job that declines to start the worker, an abort, a thread
 * kill and a wait timeout. The abort and kill tests block the worker inside the aligner's
 * ProgressChanged handler with pairs of ManualResetEventSlim, so the runner is acted on at a known
 * point in the registration.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using Rendario.Imaging;
using Rendario.Stitching.Algorithms.Alignment;
using Rendario.Stitching.Types;
using Xunit;

namespace Rendario.Stitching.Algorithms.Tests
{
    public class TileSetWorkerRunnerTests
    {
        private static BorderOverlapAligner CreateAligner(RawImage source)
        {
            // Cuts 2 x 3 tiles of 64 px with 25 % overlap at their nominal places. The grid has 4
            // horizontal and 3 vertical neighbour pairs, which are the 7 registrations the tests
            // count.
            TileSet tileSet = TestImages.CutTileSet(source, 2, 3, new Size(64, 64), 0.25, null, out _);
            return Wiring.AlignerFactory().Create(tileSet, new TileImageFactory());
        }

        [Fact]
        public void Runner_registers_on_its_own_thread_and_reports_start_end_and_results()
        {
            using RawImage source = TestImages.Texture(300, 220);
            BorderOverlapAligner aligner = CreateAligner(source);
            using var runner = new TileSetWorkerRunner(aligner);
            int started = 0, ended = 0, workerThread = 0;
            runner.WorkerStarted += (s, e) => started++;
            runner.WorkerEnded += (s, e) => ended++;
            // Records which thread raised progress, so the test can check that registration did
            // not run on the test thread.
            aligner.ProgressChanged += (s, e) => workerThread = Thread.CurrentThread.ManagedThreadId;

            Assert.True(runner.RunAsync(aligner.RegisterTileSet));
            TileSetWorkerResults results = runner.WaitForWorkResults(60000);

            Assert.Equal(TileSetWorkerResults.OperationResult.Success, results.ExecutionResult);
            Assert.Equal(7, aligner.TileRegistrations.Count);
            Assert.Equal((1, 1), (started, ended));
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, workerThread);
            Assert.False(runner.IsRunning);
        }

        [Fact]
        public void Runner_returns_from_a_job_that_ends_without_starting_the_worker()
        {
            using RawImage source = TestImages.Texture(300, 220);
            using var runner = new TileSetWorkerRunner(CreateAligner(source));
            var declined = new TileSetWorkerResults(TileSetWorkerResults.OperationResult.Error, 0);
            bool started = true;
            // RunAsync is called from a background thread so that, if it never returns, Join below
            // times out and the thread does not keep the test process alive.
            var caller = new Thread(() => started = runner.RunAsync(() => declined)) { IsBackground = true };
            caller.Start();

            Assert.True(caller.Join(10000));

            Assert.False(started);
            // The results object the job returned comes back as the same instance.
            Assert.Same(declined, runner.WaitForWorkResults(10000));
        }

        [Fact]
        public void Runner_aborts_a_running_registration()
        {
            using RawImage source = TestImages.Texture(300, 220);
            BorderOverlapAligner aligner = CreateAligner(source);
            using var runner = new TileSetWorkerRunner(aligner);
            using var paused = new ManualResetEventSlim();
            using var resume = new ManualResetEventSlim();
            aligner.ProgressChanged += (s, e) =>
            {
                // Only the first report with progress above zero blocks; once paused is set, later
                // reports pass straight through. The 10 s wait bounds the block if the test fails
                // before resuming.
                if (!paused.IsSet && e.ProgressPercentage > 0)
                {
                    paused.Set();
                    resume.Wait(10000);
                }
            };

            runner.RunAsync(aligner.RegisterTileSet);
            Assert.True(paused.Wait(30000));
            runner.AbortAsynchronously();
            // Leaves time for the abort request to be in place before the worker is released.
            Thread.Sleep(300);
            resume.Set();
            TileSetWorkerResults results = runner.WaitForWorkResults(60000);

            Assert.Equal(TileSetWorkerResults.OperationResult.Aborted, results.ExecutionResult);
            // Fewer than the 7 possible registrations shows the run stopped early.
            Assert.True(aligner.TileRegistrations.Count < 7);
        }

        [Fact]
        public void Runner_kills_its_thread_during_a_registration()
        {
            using RawImage source = TestImages.Texture(300, 220);
            BorderOverlapAligner aligner = CreateAligner(source);
            using var runner = new TileSetWorkerRunner(aligner);
            using var paused = new ManualResetEventSlim();
            using var resume = new ManualResetEventSlim();
            aligner.ProgressChanged += (s, e) =>
            {
                // Every report blocks here and resume is never set, so the worker is held inside a
                // registration when the kill arrives.
                paused.Set();
                resume.Wait(30000);
            };

            runner.RunAsync(aligner.RegisterTileSet);
            Assert.True(paused.Wait(30000));
            Thread thread = runner.GetRunnerThread();
            runner.KillRunnerThread();

            Assert.True(thread.Join(10000));
            Assert.False(runner.IsRunning);
            Assert.IsType<ThreadAbortException>(runner.WorkerException);
        }

        [Fact]
        public void Runner_times_out_waiting_for_a_condition_never_met()
        {
            using RawImage source = TestImages.Texture(300, 220);
            using var runner = new TileSetWorkerRunner(CreateAligner(source));
            var watch = Stopwatch.StartNew();

            Assert.Throws<TimeoutException>(() => runner.WaitUntilConditionMet(() => false, 200));
            // The range allows for timer slack below 200 ms and for scheduling delay above it.
            Assert.InRange(watch.ElapsedMilliseconds, 190, 5000);
        }
    }
}
