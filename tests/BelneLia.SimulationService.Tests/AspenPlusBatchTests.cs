/*
 * Runs small batches through the simulator that SimulatorFactory builds from the MixHeat backup
 * case, and checks what the caller's dataflow block receives. Each run's BatchRun is posted to a
 * Collector, which records it and awaits its task. After the batch, Collector.Finish completes the
 * block and returns the runs sorted by RunId. The tests cover several cases: results traced
 * against a mixing formula, a rejected run that splits the batch, Kill in mid-batch, removal of
 * the workspace by clean-up or dispose, and disposal of simulators by a stopped running method or
 * a closed pool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Simulators;
using BelneLia.SimulationService.Simulators.RunnningMethods.Pools;
using Xunit;

namespace BelneLia.SimulationService.Tests
{
    public class AspenPlusBatchTests
    {
        /// <summary>
        /// Ids 1 to 4 are distinct, so the two inputs and the two results can be told apart in the
        /// run values and the extracted values.
        /// </summary>
        private static readonly VariableDefinition Feed1Temp = SampleCases.Input(1, @"\Data\Streams\FEED1\Input\TEMP", "25");
        private static readonly VariableDefinition Feed2Flow = SampleCases.Input(2, @"\Data\Streams\FEED2\Input\MASS-FLOW", "50");
        private static readonly VariableDefinition S3Temp = SampleCases.Result(3, "S3", "TEMP");
        private static readonly VariableDefinition ProdFlow = SampleCases.Result(4, "PROD", "MASS-FLOW");

        public AspenPlusBatchTests()
        {
            // xUnit builds a new instance for each test, so Register runs before every test and
            // always ahead of the simulator that the test makes.
            StandInsFixture.Register();
        }

        private static IBatchSimulator MakeSimulator()
        {
            // The cast throws unless the factory's simulator for a .bkp case implements
            // IBatchSimulator.
            var simulator = (IBatchSimulator)SimulatorFactory.MakeSimulator(SampleCases.Write("mix.bkp", SampleCases.MixHeat), new Diagnostics());
            // This list is set before any Run, so ExtractVariablesValues later gives back exactly
            // the S3 temperature and the PROD flow.
            simulator.VariablesToExtract = new List<VariableDefinition> { S3Temp, ProdFlow };
            return simulator;
        }

        /// <summary>
        /// A caller's block: it takes every run and hands its result on once its task completes.
        /// </summary>
        private sealed class Collector
        {
            public ConcurrentBag<BatchRun> Posted { get; } = new ConcurrentBag<BatchRun>();
            public TransformBlock<BatchRun, Result<BatchResult>> Block { get; }

            public Collector(Action<BatchRun> onPosted = null)
            {
                // With the default options a TransformBlock handles one message at a time in
                // posting order, so each run's task is awaited before the next run is recorded. A
                // cancelled task gives a null result instead of faulting the block; a fault would
                // make Completion.Wait in Finish throw.
                Block = new TransformBlock<BatchRun, Result<BatchResult>>(async batchRun =>
                {
                    Posted.Add(batchRun);
                    onPosted?.Invoke(batchRun);
                    try
                    {
                        return await batchRun.Task;
                    }
                    catch (TaskCanceledException)
                    {
                        return null;
                    }
                });
                // A TransformBlock only completes once its outputs are taken, so results are
                // drained into NullTarget; without this link Finish would time out.
                Block.LinkTo(DataflowBlock.NullTarget<Result<BatchResult>>());
            }

            /// <summary>
            /// Waits until every run posted so far went through the block.
            /// </summary>
            public BatchRun[] Finish()
            {
                // Completing the block stops further posts. The wait is capped at 10 s, and the
                // sort is needed because a ConcurrentBag keeps no order.
                Block.Complete();
                Assert.True(Block.Completion.Wait(10000));
                return Posted.OrderBy(p => p.Run.RunId).ToArray();
            }
        }

        [Fact]
        public void EveryRunExecutesWithItsOwnValuesAndGivesItsResults()
        {
            var runs = new[]
            {
                SampleCases.Run(1, (Feed1Temp, "25"), (Feed2Flow, "150")),
                SampleCases.Run(2, (Feed1Temp, "40"), (Feed2Flow, "50")),
                SampleCases.Run(3, (Feed1Temp, "10.5"), (Feed2Flow, "300")),
            };
            var collector = new Collector();
            using (var simulator = MakeSimulator())
            {
                var result = simulator.Run(runs, collector.Block);
                var posted = collector.Finish();

                Assert.True(result.Success, result.Error);
                Assert.Equal(new[] { 1, 2, 3 }, posted.Select(p => p.Run.RunId));
                Assert.All(posted, p => Assert.True(p.Task.Result.Success, p.Task.Result.Error));
                // Each run is paired with the FEED1 temperature and FEED2 flow it was given, in
                // the order of runs.
                foreach (var (run, t1, m2) in runs.Zip(new[] { (25, 150), (40, 50), (10.5, 300) }, (r, v) => (r, v.Item1, v.Item2)))
                {
                    var extracted = simulator.ExtractVariablesValues(run);

                    Assert.True(extracted.Success, extracted.Error);
                    Assert.True(extracted.Value.ConvergedResult.IsConverged);
                    var values = SampleCases.ValuesByPath(extracted.Value.ConvergedResult.Values);
                    // Run 1 traced: t1=25, m2=150 gives (2500+9000)/250 = 46 for S3, and the PROD
                    // flow is 100+150 = 250. Both are checked to 6 decimal places.
                    Assert.Equal((100 * t1 + m2 * 60) / (100 + m2), values[S3Temp.Identifier], 6);
                    Assert.Equal(100 + m2, values[ProdFlow.Identifier], 6);
                }
                simulator.CleanUpWorkFiles();
            }
        }

        [Fact]
        public void ARunTheEngineRejectsFailsAndTheRestArePending()
        {
            // Run 2 gets the non-numeric "hot", so it is the run the engine rejects.
            var runs = new[]
            {
                SampleCases.Run(1, (Feed1Temp, "30"), (Feed2Flow, "150")),
                SampleCases.Run(2, (Feed1Temp, "hot"), (Feed2Flow, "60")),
                SampleCases.Run(3, (Feed1Temp, "35"), (Feed2Flow, "70")),
            };
            var collector = new Collector();
            using (var simulator = MakeSimulator())
            {
                var result = simulator.Run(runs, collector.Block);
                var posted = collector.Finish();

                Assert.False(result.Success);
                // Run 1 finished before the rejection and run 3 was never posted. The failed
                // result is a Result<IEnumerable<Run>> that carries run 3 back for reallocation,
                // which is the single run the message counts.
                Assert.StartsWith("There was an error during BatchRun on RunId: 2, 1 runs will be reallocated.", result.Error);
                Assert.Equal(new[] { 3 }, ((Result<IEnumerable<Run>>)result).Value.Select(r => r.RunId));
                Assert.True(posted.Single(p => p.Run.RunId == 1).Task.GetAwaiter().GetResult().Success);
                Assert.False(posted.Single(p => p.Run.RunId == 2).Task.GetAwaiter().GetResult().Success);
                simulator.CleanUpWorkFiles();
            }
        }

        [Fact]
        public void KillDuringABatchEndsTheEngineAndCancelsThePendingRuns()
        {
            // There are 60 runs, so the batch is still going when the kill arrives at the first
            // posting.
            var runs = Enumerable.Range(1, 60).Select(i => SampleCases.Run(i, (Feed1Temp, (20 + i).ToString()), (Feed2Flow, (60 + i).ToString()))).ToList();
            var engines = new List<System.Diagnostics.Process>();
            using (var simulator = MakeSimulator())
            {
                Collector collector = null;
                collector = new Collector(batchRun =>
                {
                    // The processes named "aspen" are listed before Kill, so that their exit can
                    // be awaited after Kill has ended them.
                    if (batchRun.Run.RunId == 1)
                    {
                        engines.AddRange(System.Diagnostics.Process.GetProcessesByName("aspen"));
                        simulator.Kill();
                    }
                });
                var result = simulator.Run(runs, collector.Block);
                var posted = collector.Finish();

                Assert.False(result.Success);
                // Fewer posted runs than runs given shows the batch stopped early. Completed tasks
                // on all of them show that none was left hanging.
                Assert.True(posted.Length < runs.Count);
                // A run still pending at the kill is cancelled, none is left waiting.
                Assert.All(posted, p => Assert.True(p.Task.IsCompleted));
                Assert.All(engines, e => Assert.True(e.WaitForExit(5000)));
            }
        }

        [Fact]
        public void CleanUpAndDisposeAfterABatchRemoveTheWorkspace()
        {
            // Each clean-up path gets a fresh simulator. The using then disposes again, so in the
            // Dispose pass Dispose runs twice and must tolerate that.
            foreach (var cleanUp in new Action<IBatchSimulator>[] { s => s.CleanUpWorkFiles(), s => s.Dispose() })
            {
                var run = SampleCases.Run(1, (Feed1Temp, "30"), (Feed2Flow, "60"));
                using (var simulator = MakeSimulator())
                {
                    Assert.True(simulator.Run(new[] { run }, new Collector().Block).Success);
                    // The run's GeneratedFileName is set by the batch, and its folder is the
                    // workspace that must disappear.
                    var workspace = Path.GetDirectoryName(run.GeneratedFileName);
                    Assert.True(Directory.Exists(workspace));

                    cleanUp(simulator);

                    Assert.False(Directory.Exists(workspace));
                }
            }
        }

        [Fact]
        public void StoppingARunningMethodAndClosingAPoolEndTheirSimulators()
        {
            var diagnostics = new Diagnostics();
            var ran = MakeSimulator();
            var idle = MakeSimulator();
            var run = SampleCases.Run(1, (Feed1Temp, "30"), (Feed2Flow, "60"));
            // Only ran has run a batch and owns a workspace; idle was never run.
            Assert.True(ran.Run(new[] { run }, new Collector().Block).Success);
            var method = new StoppableMethod();
            method.AllSimulatorsCreated.Add(ran);
            method.AllSimulatorsCreated.Add(idle);

            // Stop disposes every created simulator, removes ran's workspace and empties
            // AllSimulatorsCreated.
            method.Stop().Wait();

            Assert.Empty(method.AllSimulatorsCreated);
            Assert.False(Directory.Exists(Path.GetDirectoryName(run.GeneratedFileName)));

            // The already-disposed simulators are then pooled, each tracked in diagnostics by its
            // ProcessId, with ran put first.
            var pool = new SimpleSimulatorPool();
            foreach (var simulator in new[] { ran, idle })
            {
                simulator.Diagnostics = diagnostics;
                diagnostics.Track(simulator.ProcessId);
                pool.Put(simulator);
            }
            ISimulator borrowed = null;
            // The borrower gets ran, the first simulator put in the pool.
            pool.BorrowSimulator(simulator => borrowed = simulator);

            pool.CloseSimulators();

            Assert.Same(ran, borrowed);
            Assert.True(ran.IsDisposed && idle.IsDisposed);
            // Closing the pool disposes both simulators and untracks their process ids.
            Assert.Empty(diagnostics.TrackedProcessIds);
        }

        /// <summary>
        /// Run does nothing; only the base class's AllSimulatorsCreated and Stop are exercised.
        /// </summary>
        private sealed class StoppableMethod : global::Simulators.RunningMethods.RunningMethod
        {
            public override void Run(string baseCaseFilePath, List<Run> runs)
            {
            }
        }
    }
}
