/*
 * Runs a batch of cases through one external engine process in interactive multicase mode.
 * StartBatchRun queues the runs and writes a script of per-run edits, and StartIAPRun launches the
 * executable with that script and parses its standard output line by line. ProcessOutputLine
 * matches fixed markers to raise run events and dequeue finished runs. It cancels the shared token
 * when the output falls out of step with the queue or reports errors. Runs still queued after the
 * process exits may be retried once in a new batch.
 */
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Extraction.Input;
using BelneLia.SimulationService.Simulators.AspenPlus;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelneLia.SimulationService.Simulators.AspenPlus
{
    public class AspenPlusInteractiveEngine : AspenPlusEngineBase
    {
        /// <summary>
        /// Workaround for multiple calls of ReportGenerated
        /// </summary>
        private int RunFinishedFlag = 0;

        public EventHandler<IAPRunFinishedEventArgs> OnIAPRunFinished { get; set; }

        public EventHandler<IAPRunStartedEventArgs> OnIAPRunStarted { get; set; }

        public EventHandler<IAPExecutionEventArgs> OnIAPExecutionFinished { get; set; }

        public EventHandler<IAPExecutionEventArgs> OnIAPExecutionStarted { get; set; }

        private bool IsEngineProcessAlive { get; set; }

        private CancellationTokenSource EngineCancellationTokenSource { get; set; }

        private Queue<Run> ScheduledRuns { get; set; }

        private string InputFilePath { get; set; }

        private string RunId { get; set; }

        private string WorkingDirectory { get; set; }

        private string DloptFilePath { get; set; }

        /// <summary>
        /// Set on the maximum error limit marker and cleared by a report line or Kill; while set,
        /// rename lines are ignored and a failing process falls through to rescheduling.
        /// </summary>
        private bool IsFailedButWillRequeue { get; set; }

        /// <summary>
        /// Queue head run id when the remaining runs were last restarted, so a batch that dies
        /// again before that run finishes is not restarted.
        /// </summary>
        private int LastRescheduledRun { get; set; }

        private InputEditor InputEditor { get; set; }
        
        #region Text constants
        /// <summary>
        /// Markers are matched with Contains in a fixed order, so a line holding two of them acts
        /// only on the first one tested.
        /// </summary>
        private static string NEWNAME = "A+> NEWNAME";
        private static string REPORTGENERATED = "->Report generated";
        private static string INPUTERROR = " ERRORS OCCURRED PROCESSING THE NEW INPUT";
        private static string ALLBLOCKSEXECUTED = " ALL BLOCKS HAVE BEEN EXECUTED";
        private static string MAXNOERROS = " MAXIMUM ERROR LIMIT HAS BEEN REACHED";
        #endregion

        public AspenPlusInteractiveEngine()
        {
        }

        /// <summary>
        /// The queue is a copy of runs and is consumed by output parsing; the script path comes
        /// from the input path, so case.inp gives case.scp, unless that name is already taken.
        /// </summary>
        public async Task<Result<IAPResult>> StartBatchRun(string inputFilePath, IEnumerable<Run> runs, InputEditor inputEditor, string dloptFilePath = null)
        {
            ScheduledRuns = new Queue<Run>(runs);
            InputEditor = inputEditor;
            DloptFilePath = dloptFilePath;
            var scriptFilePath = Path.ChangeExtension(inputFilePath, ".scp");
            CreateScriptFile(ref scriptFilePath, inputEditor, runs);
            return await StartIAPRun(inputFilePath, scriptFilePath, dloptFilePath);
        }

        public bool IsAspenPlusEngineRegistered()
        {
            return !string.IsNullOrEmpty(GetAsptopRegPath("Software\\BelneLia\\Aspen Plus"));
        }

        /// <summary>
        /// Fails with an empty result when no install path is registered. On an unrecoverable
        /// exception it names the queue head as failed and the rest as pending. Otherwise it
        /// returns a rescheduled batch's result, or success only for exit code 0.
        /// </summary>
        public async Task<Result<IAPResult>> StartIAPRun(string inputFilePath, string scriptPath = null, string dloptFilePath = null)
        {
            var regKeyValue = GetAsptopRegPath("Software\\BelneLia\\Aspen Plus");
            if (string.IsNullOrEmpty(regKeyValue))
            {
                return Result.Fail<IAPResult>(new IAPResult(), "An A+ Engine registry key could not be found in this machine.");
            }
            int aspenExitCode = 0;
            var exitedWithException = false;
            var exceptionMessage = string.Empty;

            RunFinishedFlag = 0;
            RunId = GetRunIdFromInputPath(inputFilePath);
            InputFilePath = inputFilePath;
            WorkingDirectory = Path.GetDirectoryName(inputFilePath);
            EngineCancellationTokenSource = new CancellationTokenSource();

            AddInteractiveFlagIfMissing(inputFilePath);

            // Script and DLOPT switches are appended only when their paths are non-empty.
            var args = Enquote(inputFilePath) + " " + Enquote(RunId) + " /MULTICASE /UNIQUEAPPID \"MULTICASE:" + GetLicenseDeactivationString() + "\"";
            if (!String.IsNullOrEmpty(scriptPath))
            {
                args += " /SCRIPT=" + Enquote(scriptPath);
            }

            if (!String.IsNullOrEmpty(dloptFilePath))
            {
                args += " /DLOPT=" + Enquote(dloptFilePath);
            }

            var info = new ProcessStartInfo
            {
                FileName = Path.Combine(regKeyValue, "xeq", "aspen.exe"),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                Arguments = args,
                WorkingDirectory = WorkingDirectory
            };

            using (AspenProcess = new Process() { StartInfo = info })
            {
                IsEngineProcessAlive = true;
                var processId = -1;
                try
                {
                    AspenProcess.Start();

                    processId = FindApMainProcessId(AspenProcess.Id);
                    OnIAPExecutionStarted.Invoke(this, new IAPExecutionEventArgs(processId));

                    string output;
                    // Cancellation is checked before each line, so a Cancel issued while parsing
                    // throws on the next read, and the catch then kills the process.
                    while ((output = AspenProcess.StandardOutput.ReadLine()) != null)
                    {
                        EngineCancellationTokenSource.Token.ThrowIfCancellationRequested();
                        ProcessOutputLine(output);
                    }

                    await AspenProcess.WaitForExitAsync(EngineCancellationTokenSource.Token);

                    aspenExitCode = AspenProcess.ExitCode;
                }
                catch(Exception e)
                {
                    // Kill clears the recoverable flag, as an explicit kill must; the engine's own
                    // maximum error report keeps it, so the remaining runs are requeued.
                    var isFailedButWillRequeue = IsFailedButWillRequeue;
                    this.Kill();
                    IsFailedButWillRequeue = isFailedButWillRequeue;
                    exitedWithException = true;
                    exceptionMessage = e.Message;
                }
                finally
                {
                    IsEngineProcessAlive = false;
                    OnIAPExecutionFinished?.Invoke(this, new IAPExecutionEventArgs(processId));
                }
            }

            // A recoverable failure falls through to rescheduling; otherwise the queue head is
            // taken as the run that failed.
            if (exitedWithException && !IsFailedButWillRequeue)
            {
                var failedRun = ScheduledRuns.Dequeue();
                return Result.Fail<IAPResult>(new IAPResult(failedRun, ScheduledRuns), $"There was an exception while running runid {failedRun.RunId} A+ Engine: {exceptionMessage}");
            }

            if (TryToRescheduleRemainingRuns(out Result<IAPResult> result))
            {
                return result;
            }

            return aspenExitCode == 0
                ? Result.Ok<IAPResult>(null)
                : Result.Fail<IAPResult>(null, $"There was an unexpected return code from A+ Engine.");
        }

        /// <summary>
        /// Cancels the token at most once, so a parsing loop that is still running stops on its
        /// next line, then kills the process.
        /// </summary>
        public override void Kill()
        {
            IsFailedButWillRequeue = false;
            if (EngineCancellationTokenSource != null)
            {
                if (!EngineCancellationTokenSource.IsCancellationRequested)
                {
                    EngineCancellationTokenSource.Cancel();
                }
            }
            base.Kill();
        }

        /// <summary>
        /// Restarts the queued runs as a new batch and waits synchronously for it. Example: with
        /// runs 5, 6, 7, the process dies after 5 finishes; head 6 differs from the last value, so
        /// 6 and 7 rerun. If that batch dies before 6 finishes, the head is still 6 and this
        /// returns false.
        /// </summary>
        private bool TryToRescheduleRemainingRuns(out Result<IAPResult> result)
        {
            if (InputEditor != null && ScheduledRuns.Count > 0 && ScheduledRuns.Peek().RunId != LastRescheduledRun)
            {
                LastRescheduledRun = ScheduledRuns.Peek().RunId;
                result = StartBatchRun(InputFilePath, ScheduledRuns, InputEditor, DloptFilePath).Result;
                return true;
            }
            result = null;
            return false;
        }

        /// <summary>
        /// A taken name gets a counter after its extension is stripped, so case.scp becomes
        /// case_1.scp, then case_1_2.scp, each try building on the last.
        /// </summary>
        private void CreateScriptFile(ref string scriptFilePath, InputEditor inputEditor, IEnumerable<Run> runs)
        {
            var i = 1;
            while (File.Exists(scriptFilePath))
            {
                scriptFilePath = Path.ChangeExtension(scriptFilePath, null) + string.Format("_{0}.scp", i++);
            }
            using (StreamWriter scriptFile = File.AppendText(scriptFilePath))
            {
                foreach (var run in runs)
                {
                    // For each run, the script renames the case to its run id, wraps the changed
                    // partial input between ##1 and ##2, runs it, then reports.
                    scriptFile.WriteLine(string.Format("NEWNAME {0}", run.RunId));
                    scriptFile.WriteLine(@"EDIT INPUT");
                    scriptFile.WriteLine(@"##1");
                    scriptFile.WriteLine(inputEditor.ChangeValuesPartialInput(run.VariableValues));
                    scriptFile.WriteLine(@"##2");
                    scriptFile.WriteLine(@"GO");
                    scriptFile.WriteLine(@"REPORT SUMMARY");
                }
                scriptFile.WriteLine(@"EXIT");
                scriptFile.WriteLine(@"YES");
            }
        }

        /// <summary>
        /// For a file not named after the base run, copies the base .ads to that file's run name,
        /// then dequeues the head and checks it against the name, cancelling on mismatch.
        /// </summary>
        private void OnWatchedDirectoryChanged(string baseRunid, FileSystemEventArgs e)
        {
            var runid = Path.GetFileNameWithoutExtension(e.Name);
            var parent = Path.GetDirectoryName(e.FullPath);
            if (!string.Equals(runid, baseRunid))
            {
                var baseRunAdsPath = Path.Combine(parent, baseRunid + ".ads");
                var runAdsPath = Path.Combine(parent, runid + ".ads");
                var runSumPath = Path.Combine(parent, runid + ".sum");

                if (File.Exists(baseRunAdsPath))
                {
                    File.Copy(baseRunAdsPath, runAdsPath, true);
                }

                var run = ScheduledRuns.Dequeue();

                if (Object.Equals(run.RunId, runid))
                {
                    OnIAPRunFinished?.Invoke(this, new IAPRunFinishedEventArgs(run, summaryFile: runSumPath, adsFile: runAdsPath));
                    OnIAPRunStarted?.Invoke(this, new IAPRunStartedEventArgs(ScheduledRuns.Peek()));
                }
                else
                {
                    EngineCancellationTokenSource.Cancel();
                }
            }
        }

        private void HandleOutputReceived(object sender, DataReceivedEventArgs e)
        {
            ProcessOutputLine(e.Data);
        }

        private void ProcessOutputLine(string outputLine)
        {
            if (string.IsNullOrEmpty(outputLine))
            {
                return;
            }

            if (outputLine.Contains(ALLBLOCKSEXECUTED))
            {
                // Only after a report line has set the flag to 1 is it reset and the head run
                // treated as finished.
                if (Interlocked.CompareExchange(ref RunFinishedFlag, 0, 1) == 1)
                {
                    var run = ScheduledRuns.Dequeue();
                    // The engine writes one .ads named after the process run id, and it is copied
                    // for each finished run. Example: with RunId case and run 7, case.ads is
                    // copied to 7.ads, and the summary is 7.sum.
                    var baseRunAdsPath = Path.Combine(WorkingDirectory, RunId + ".ads");
                    var runAdsPath = Path.Combine(WorkingDirectory, $"{run.RunId}.ads");
                    var runSumPath = Path.Combine(WorkingDirectory, $"{run.RunId}.sum");
                    if (File.Exists(baseRunAdsPath))
                    {
                        File.Copy(baseRunAdsPath, runAdsPath, true);
                    }
                    OnIAPRunFinished?.Invoke(this, new IAPRunFinishedEventArgs(run, runSumPath, runAdsPath));
                }
            }
            else if (outputLine.Contains(NEWNAME))
            {
                // While a max-error failure awaits requeueing, rename lines neither start a run
                // nor cancel.
                if (IsFailedButWillRequeue)
                {
                    return;
                }

                var newNameIndex = outputLine.IndexOf(NEWNAME);
                // For example, A+> NEWNAME 12 gives 12.
                var runid = outputLine.Substring(newNameIndex + NEWNAME.Length).Trim();
                var run = ScheduledRuns.Peek();
                // The renamed case must be the queue head, or else engine and queue are out of
                // step.
                if (string.Equals(run.RunId.ToString(), runid))
                {
                    OnIAPRunStarted?.Invoke(this, new IAPRunStartedEventArgs(run));
                }
                else
                {
                    EngineCancellationTokenSource.Cancel();
                }
            }
            else if (outputLine.Contains(REPORTGENERATED))
            {
                IsFailedButWillRequeue = false;
                // 0 becomes 1, marking a pending finish; finding 1 means two reports arrived
                // without an all-blocks line between them.
                if (Interlocked.CompareExchange(ref RunFinishedFlag, 1, 0) != 0)
                {
                    EngineCancellationTokenSource.Cancel();
                }
            }
            else if (outputLine.Contains(INPUTERROR))
            {
                EngineCancellationTokenSource.Cancel(true);
            }
            else if (outputLine.Contains(MAXNOERROS))
            {
                // Set before cancelling so the catch keeps it and the remaining runs are
                // rescheduled.
                IsFailedButWillRequeue = true;
                EngineCancellationTokenSource.Cancel(true);
            }
        }

        /// <summary>
        /// Checks only the first line. Without the flag, it prepends the flag and a run-control
        /// line raising both error limits to 999999, so later calls leave the file unchanged.
        /// </summary>
        private void AddInteractiveFlagIfMissing(string inputFilePath)
        {
            var interactiveFlag = @"SIMULATE INTERACTIVE=YES";
            var input = new StringBuilder();
            var lineList = File.ReadAllLines(inputFilePath);
            if (lineList.First().StartsWith(interactiveFlag))
            {
                return;
            }
            foreach (var line in lineList)
            {
                input.Append(line);
                input.Append(Environment.NewLine);
            }
            File.WriteAllText(inputFilePath, interactiveFlag + "\nrun-control max-errors=999999 max-fort-errors=999999\n" + input.ToString());
        }
    }
}
