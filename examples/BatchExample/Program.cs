// Runs a batch of runs of a case and prints each run's results:
//   BatchExample.exe <case file> <input path>=<value run 1>,<value run 2>,... ... <result path> ...
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks.Dataflow;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Simulators;

namespace BatchExample
{
    /// <summary>
    /// Copies the case file into a fresh folder under the temp path and turns the arguments into
    /// inputs, each with a value list, and result paths. It then opens a simulator on the copy,
    /// prints the case's counts and licences, and feeds the batch through a TransformBlock that
    /// awaits each BatchRun's task into an ActionBlock that gathers the results. Runs are printed
    /// in RunId order with their extracted values, or with their error. The exit code is 1 for bad
    /// usage, a failed structure extraction or a failed batch, and 0 otherwise.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: BatchExample.exe <case file> <input path>=<value>,<value>,... <result path> ...");
                return 1;
            }

            // The simulator writes beside the case, so it works on a copy.
            var casePath = Path.Combine(Path.GetTempPath(), "BatchExample", Guid.NewGuid().ToString("N"), Path.GetFileName(args[0]));
            Directory.CreateDirectory(Path.GetDirectoryName(casePath));
            File.Copy(args[0], casePath);

            // One counter numbers the inputs first and the results after them: for
            // "FEED.TEMP=10,20 PROD.TEMP", FEED.TEMP gets id 1 and PROD.TEMP gets id 2.
            var id = 0;
            var inputs = args.Skip(1).Where(a => a.Contains('=')).Select(a => a.Split('='))
                             .Select(a => (definition: new VariableDefinition { VariableDefinitionId = ++id, Identifier = a[0], MinValue = "0", MaxValue = "1000" }, values: a[1].Split(',')))
                             .ToList();
            var results = args.Skip(1).Where(a => !a.Contains('=')).Select(a => new VariableDefinition { VariableDefinitionId = ++id, Identifier = a, IsDependent = true }).ToList();
            // The number of runs is the length of the longest value list, and shorter lists repeat
            // their last value: A=1,2,3 B=5 gives run 1 (1,5), run 2 (2,5) and run 3 (3,5).
            var runs = Enumerable.Range(0, inputs.Max(i => i.values.Length)).Select(r => new Run
            {
                RunId = r + 1,
                VariableValues = inputs.Select(i => new VariableValue { VariableDefinition = i.definition, Value = i.values[Math.Min(r, i.values.Length - 1)] }).ToList(),
            }).ToList();

            using (var simulator = (IBatchSimulator)SimulatorFactory.MakeSimulator(casePath, new Diagnostics()))
            {
                var structure = simulator.ExtractCaseStructure();
                if (!structure.Success)
                {
                    Console.Error.WriteLine(structure.Error);
                    return 1;
                }
                var simulationCase = ((Result<SimulationCase>)structure).Value;
                var connectivity = (Result<ICollection<SimulationObjectsConnectivity>>)simulator.ExtractCaseConnectivity(ref simulationCase);
                Console.WriteLine($"Case {simulationCase.CaseName}: {simulationCase.SimulationObjects.Count} objects, {connectivity.Value.Count} connections, licences {simulationCase.SimCaseLicenses}");

                simulator.VariablesToExtract = results;
                var finished = new ConcurrentBag<Result<BatchResult>>();
                var runBlock = new TransformBlock<BatchRun, Result<BatchResult>>(async batchRun => await batchRun.Task);
                var collectBlock = new ActionBlock<Result<BatchResult>>(result => finished.Add(result));
                // PropagateCompletion lets completing runBlock complete collectBlock once
                // everything queued has passed through; without it the wait below would never end.
                runBlock.LinkTo(collectBlock, new DataflowLinkOptions { PropagateCompletion = true });

                var batch = simulator.Run(runs, runBlock);
                runBlock.Complete();
                // Blocks until every offered run's task has been awaited and its result added to
                // the bag; a fault in either block is thrown here as an AggregateException.
                collectBlock.Completion.Wait();
                if (!batch.Success)
                {
                    Console.Error.WriteLine(batch.Error);
                }

                // The bag keeps no order, so the runs are sorted by RunId before printing.
                foreach (var finishedRun in finished.OrderBy(f => f.Value.Run.RunId))
                {
                    var run = finishedRun.Value.Run;
                    var extracted = finishedRun.Success ? simulator.ExtractVariablesValues(run) : null;
                    // A failed run, or a run whose extraction has no converged result, prints
                    // finishedRun.Error in place of its values.
                    var values = extracted?.Value.ConvergedResult?.Values.Select(v => $"{v.VariableDefinition.Identifier} = {v.Value}") ?? new[] { finishedRun.Error };
                    Console.WriteLine($"Run {run.RunId} ({string.Join(", ", run.VariableValues.Select(v => v.Value))}): {string.Join("; ", values)}");
                }
                simulator.CleanUpWorkFiles();
                return batch.Success ? 0 : 1;
            }
        }
    }
}
