/*
 * Pairs a run with the converged result extracted for it, or with null when extraction failed.
 */
using BelneLia.SimulationService.Entities;

namespace BelneLia.SimulationService.Simulators
{
    public class BatchExtractResult : BatchResult
    {
        public ConvergedResult ConvergedResult { get; private set; }
        
        public BatchExtractResult(ConvergedResult convergedResult, Run run) : base(run)
        {
            ConvergedResult = convergedResult;
        }
    }
}
