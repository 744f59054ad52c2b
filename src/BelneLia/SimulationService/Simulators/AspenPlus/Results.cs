/*
 * Plain carriers for engine outcomes and event data, each property set only in its constructor.
 */
using BelneLia.SimulationService.Entities;
using System;
using System.Collections.Generic;

namespace BelneLia.SimulationService.Simulators.AspenPlus
{
    /// <summary>
    /// Carries the failed run and the pending runs when an unrecoverable exception stops a batch;
    /// the parameterless form leaves both null, as in the missing-registry failure.
    /// </summary>
    public class IAPResult
    {
        public Run FailedRun { get; private set; }

        public IEnumerable<Run> PendingRuns { get; private set; }

        public IAPResult(Run failedRun, IEnumerable<Run> pendingRuns)
        {
            FailedRun = failedRun;
            PendingRuns = pendingRuns;
        }

        public IAPResult() { }
    }

    public class IAPRunFinishedEventArgs : EventArgs
    {
        public Run Run { get; private set; }

        public string SummaryFile { get; private set; }

        public string AdsFile { get; private set; }

        /// <summary>
        /// Holds the summary and .ads paths built for one finished run.
        /// </summary>
        public IAPRunFinishedEventArgs(Run run, string summaryFile, string adsFile)
        {
            Run = run;
            SummaryFile = summaryFile;
            AdsFile = adsFile;
        }
    }

    public class IAPRunStartedEventArgs : EventArgs
    {
        public Run Run { get; private set; }

        public IAPRunStartedEventArgs(Run run)
        {
            Run = run;
        }
    }

    public class IAPExecutionEventArgs : EventArgs
    {
        /// <summary>
        /// The process id is -1 when Start threw before the id was resolved.
        /// </summary>
        public int ProcessId { get; private set; }

        public IAPExecutionEventArgs(int processId)
        {
            ProcessId = processId;
        }
    }

    /// <summary>
    /// Paths to the .ads and summary files produced by one engine run.
    /// </summary>
    public class APResult
    {
        public string AdsPath { get; private set; }

        public string SummaryFilePath { get; private set; }

        public APResult(string adsPath, string summaryFilePath)
        {
            AdsPath = adsPath;
            SummaryFilePath = summaryFilePath;
        }
    }
}
