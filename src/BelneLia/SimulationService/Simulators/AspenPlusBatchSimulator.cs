/*
 * Runs many Aspen Plus cases in one interactive engine session and hands each finished run to a
 * dataflow pipeline. `Run` prepares a private workspace and starts the batch. The engine's events
 * then drive everything else. Each run-start event queues a completion source and posts its task
 * to the dataflow block. Each run-finish event checks and moves the output files, then completes
 * the oldest queued source. Because the queue is first-in first-out, results are matched to tasks
 * by start order, and the queue is shared under a lock with `Kill` and the failure path of `Run`.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks.Dataflow;
using System.Collections.Generic;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Extraction;
using BelneLia.SimulationService.Extraction.Input;
using BelneLia.SimulationService.Simulators.AspenPlus;

namespace BelneLia.SimulationService.Simulators
{
    [ExcludeFromCodeCoverage]
    internal class AspenPlusBatchSimulator : AspenPlusSimulatorBase, IBatchSimulator
    {
        /// <summary>
        /// Its four events are wired up in the constructor, so every batch run on this instance
        /// reports through the handlers below.
        /// </summary>
        private AspenPlusInteractiveEngine InteractiveEngine { get; set; }
        private bool IsSimulationRunning { get; set; }
        /// <summary>
        /// Set by `Run` before the engine starts, because `OnIAPRunStarted` posts to it as soon as
        /// the first run begins.
        /// </summary>
        private TransformBlock<BatchRun, Result<BatchResult>> RunDataflowBlock { get; set; }
        /// <summary>
        /// Holds one pending completion source per started but unfinished run, oldest first; always
        /// accessed under a lock on the queue itself.
        /// </summary>
        private Queue<TaskCompletionSource<Result<BatchResult>>> RunCompletedTaskCompletionSources { get; set; } = new Queue<TaskCompletionSource<Result<BatchResult>>>();

        private string LocalInputFilePath { get; set; }
        private string SimulatorName { get; set; }

        /// <summary>
        /// Batch size scales inversely with flowsheet size and is capped at 25. Example: 50 unit
        /// ops give a factor of 4.0, 500 / 4.0 = 125, so the cap of 25 applies; 400 unit ops give a
        /// factor of 32.0, 500 / 32.0 = 15 runs.
        /// </summary>
        public int MaxRunsPerBatchSim
        {
            get
            {
                var inputFile = BaseCase.InputFile;
                var unitOpsInFlowsheet = CountUnitOpsOnInput(inputFile);
                double inputFileRuntimeFactor = unitOpsInFlowsheet * 0.08f; // Hardcoded estimate, for an input file, this factor is the product of the quantity of unit operations that the file has, multiplied by 0.08

                // Floor keeps the division from rounding up; for example, 100 unit ops give a
                // factor of 8.0 and 500 / 8.0 = 62.5, which becomes 62 before the cap applies.
                var maxAllowedRuns = (int)Math.Floor(500d / inputFileRuntimeFactor);

                return Math.Min(maxAllowedRuns, 25);
            }
        }


        /// <summary>
        /// Subscribes to the engine's events before any batch can start, so no run-start or
        /// run-finish notification is missed.
        /// </summary>
        public AspenPlusBatchSimulator(AspenPlusCase baseCase)
        {
            InteractiveEngine = new AspenPlusInteractiveEngine();
            BaseCase = baseCase;

            InteractiveEngine.OnIAPRunStarted += OnIAPRunStarted;
            InteractiveEngine.OnIAPRunFinished += OnIAPRunFinished;

            InteractiveEngine.OnIAPExecutionStarted += OnIAPExecutionStarted;
            InteractiveEngine.OnIAPExecutionFinished += OnIAPExecutionFinished;

            InitSimulatorProcessId();
        }

        /// <summary>
        /// Blocks on the engine's task until the whole batch ends, while per-run results flow out
        /// through the event handlers and the dataflow block.
        /// </summary>
        public Result Run(IEnumerable<Run> runs, TransformBlock<BatchRun, Result<BatchResult>> runDataflowBlock)
        {
            RunDataflowBlock = runDataflowBlock;
            SetupSimulatorWorkspace(out string dloptFile);
            var editableInput = BaseCase.GetEditableInput(runs);
            var batchRunResult = InteractiveEngine.StartBatchRun(LocalInputFilePath, runs, editableInput, dloptFile).Result;

            // On failure the result is read as `Result<IAPResult>` to reach the failed run and the
            // runs that never started. The oldest queued source belongs to the run in progress, so
            // it is failed with the engine's error. An empty queue, for example after `Kill`
            // drained it, makes `Dequeue` throw `InvalidOperationException`, which is ignored.
            if (!batchRunResult.Success)
            {
                var resultWithErrorInfo = batchRunResult as Result<IAPResult>;
                try
                {
                    lock (RunCompletedTaskCompletionSources)
                    {
                        RunCompletedTaskCompletionSources.Dequeue()
                           .SetResult(Result.Fail(new BatchResult(resultWithErrorInfo.Value.FailedRun), resultWithErrorInfo.Error));
                    }
                }
                catch (InvalidOperationException) { }

                // Returns the unstarted runs so the caller can hand them to another simulator.
                return Result.Fail(resultWithErrorInfo.Value.PendingRuns, $"There was an error during BatchRun on RunId: {resultWithErrorInfo.Value.FailedRun.RunId}, {resultWithErrorInfo.Value.PendingRuns.Count()} runs will be reallocated.");
            }
            return batchRunResult;
        }

        /// <summary>
        /// Reads from the per-run directory that `OnIAPRunFinished` stored in `GeneratedFileName`,
        /// using the same `&lt;RunId&gt;.sum` and `&lt;RunId&gt;.ads` names that `CleanUpRunFiles`
        /// gives the moved files.
        /// </summary>
        public Result<BatchExtractResult> ExtractVariablesValues(Run run)
        {
            var summaryPath = Path.Combine(run.GeneratedFileName, $"{run.RunId}.sum");
            var adsPath = Path.Combine(run.GeneratedFileName, $"{run.RunId}.ads");
            var converged = GetConvergedResult(summaryPath, adsPath);
            if (converged != null)
            {
                return Result.Ok(new BatchExtractResult(converged, run));
            }
            // The failure still carries the run, so the caller knows which run could not be
            // extracted.
            return Result.Fail(new BatchExtractResult(null, run), "Unable to extract variable values from files in " + Path.GetDirectoryName(summaryPath));
        }

        public override void Kill()
        {
            InteractiveEngine?.Kill();
            // Cancels every outstanding run task so dataflow consumers waiting on them are
            // released; a simulator that never ran a batch has none. The batch's own thread takes
            // them under the same lock, so each is completed once.
            lock (RunCompletedTaskCompletionSources)
            {
                while (RunCompletedTaskCompletionSources.Count > 0)
                {
                    RunCompletedTaskCompletionSources.Dequeue().SetCanceled();
                }
            }
            base.Kill();
        }

        public void CleanUpWorkFiles()
        {
            DeleteWorkspaceDirectory();
        }

        /// <summary>
        /// The engine reports -1 when it has no process id; that value is stored but never passed
        /// to diagnostics tracking.
        /// </summary>
        private void OnIAPExecutionStarted(object sender, IAPExecutionEventArgs e)
        {
            int processId = e.ProcessId;
            if (processId != -1)
            {
                Diagnostics?.Track(processId);
            }
            ProcessId = processId;
            IsSimulationRunning = true;
        }

        private void OnIAPExecutionFinished(object sender, IAPExecutionEventArgs e)
        {
            Diagnostics?.StopTrackingForProcessId(e.ProcessId);
            ProcessId = -1;
            IsSimulationRunning = false;
        }

        /// <summary>
        /// Enqueues before posting, so the source already sits in the queue when a consumer gets
        /// the task, and the matching finish event can find it.
        /// </summary>
        private void OnIAPRunStarted(object sender, IAPRunStartedEventArgs e)
        {
            var tcs = new TaskCompletionSource<Result<BatchResult>>();
            lock (RunCompletedTaskCompletionSources)
            {
                RunCompletedTaskCompletionSources.Enqueue(tcs);
            }

            RunDataflowBlock.Post(new BatchRun(e.Run, tcs.Task));
        }

        /// <summary>
        /// Sets `GeneratedFileName` to the per-run directory on success, or to the directory of the
        /// engine's original file path on failure. The result then completes the oldest queued
        /// source, which assumes runs finish in the order they started. An empty queue is ignored
        /// in the same way as in `Run`.
        /// </summary>
        private void OnIAPRunFinished(object sender, IAPRunFinishedEventArgs e)
        {
            var summaryFile = e.SummaryFile;
            var adsFile = e.AdsFile;
            var runId = e.Run.RunId.ToString();

            var result = ValidateRunFiles(e.Run, summaryFile, adsFile);
            CleanUpRunFiles(result.Success, runId, ref summaryFile, ref adsFile);

            e.Run.GeneratedFileName = Path.GetDirectoryName(summaryFile);
           
            try
            {
                lock (RunCompletedTaskCompletionSources)
                {
                    RunCompletedTaskCompletionSources.Dequeue().SetResult(result);
                }
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Succeeds only when both the summary file and the ads file exist; a missing file makes a
        /// failed result that still names the run.
        /// </summary>
        private Result<BatchResult> ValidateRunFiles(Run run, string summaryFile, string adsFile)
        {
            var result = new BatchResult(run);

            if (!File.Exists(summaryFile) ||
                !File.Exists(adsFile))
            {
                return Result.Fail(result, $"Results files could not be generated for runid: {run.RunId}");
            }
            return Result.Ok(result);
        }

        /// <summary>
        /// For run id 7 on success, the files move to `&lt;workspace&gt;/7/7.sum` and
        /// `&lt;workspace&gt;/7/7.ads`. Next, any file directly in the workspace whose name without
        /// extension is "7" is deleted, and the new subdirectory is left alone. A file that cannot
        /// be deleted because of an `IOException` is skipped, so cleanup never fails the run.
        /// </summary>
        private void CleanUpRunFiles(bool runSuccessful, string runId, ref string summaryFile, ref string adsFile)
        {
            if (runSuccessful)
            {
                var runDir = Path.Combine(WorkspaceDirectory, runId);
                var newSummaryFile = Path.Combine(runDir, runId + ".sum");
                var newAdsFile = Path.Combine(runDir, runId + ".ads");

                Directory.CreateDirectory(runDir);
                File.Move(summaryFile, newSummaryFile);
                File.Move(adsFile, newAdsFile);

                summaryFile = newSummaryFile;
                adsFile = newAdsFile;
            }

            foreach (var filePath in Directory.GetFiles(WorkspaceDirectory))
            {
                if (Path.GetFileNameWithoutExtension(filePath).Equals(runId))
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (IOException) { }
                }
            }
        }

        private void SetupSimulatorWorkspace(out string dloptFile)
        {
            // Each batch starts with a fresh queue, so sources left over from an earlier batch are
            // not matched to new runs.
            RunCompletedTaskCompletionSources = new Queue<TaskCompletionSource<Result<BatchResult>>>();

            // For example, base run id "12.345.6789" becomes "123456789" and is cut to "12345678",
            // which gives a simulator name of `IAP12345678_<ProcessId>`.
            var runId = BaseCase.RunId.Replace(".", "");
            if (runId.Length > 8)
            {
                runId = runId.Substring(0, 8);
            }
            SimulatorName = $"IAP{runId}_{ProcessId}";
            // The GUID suffix gives every batch its own directory under the temp path, even for
            // the same case and process id.
            WorkspaceDirectory = Path.Combine(Path.GetTempPath(), $"{SimulatorName}_{Guid.NewGuid()}");

            LocalInputFilePath = Path.Combine(WorkspaceDirectory, SimulatorName + ".inp");

            Directory.CreateDirectory(WorkspaceDirectory);
            File.Copy(BaseCase.InputFilePath, LocalInputFilePath);

            SetupEmbeddedFilesWorkspace(WorkspaceDirectory, out dloptFile);
        }

        /// <summary>
        /// Sums unit ops depth-first through nested hierarchies, starting at the main flowsheet
        /// when no hierarchy is passed; a main flowsheet with 10 unit ops and children with 3 and 2
        /// gives 15.
        /// </summary>
        private int CountUnitOpsOnInput(InputFile inputFile, AspenPlusExtraction.InputParsing.InputData.InputHierarchy hierarchy = null)
        {
            if (hierarchy == null)
            {
                hierarchy = inputFile.MainFlowsheet;
            }

            var total = hierarchy.GetAllUnitOps().Count;
            foreach (var nestedHierarchy in hierarchy.Hierarchies)
            {
                total += CountUnitOpsOnInput(inputFile, nestedHierarchy);
            }
            return total;
        }

        public override Result Run(Run run)
        {
            return null;
        }

        public override Result ExtractVariablesValues()
        {
            return null;
        }
    }
}
