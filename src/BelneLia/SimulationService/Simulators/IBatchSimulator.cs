/*
 * A simulator that takes groups of runs, capped by MaxRunsPerBatchSim, feeds them through a
 * dataflow block and extracts values per run.
 */
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks.Dataflow;

namespace BelneLia.SimulationService.Simulators
{
    public interface IBatchSimulator : ISimulator, IDisposable
    {
        int MaxRunsPerBatchSim { get; }

        Result Run(IEnumerable<Run> runs, TransformBlock<BatchRun, Result<BatchResult>> runDataflowBlock);

        Result<BatchExtractResult> ExtractVariablesValues(Run run);

        void CleanUpWorkFiles();
    }
}
