/*
 * Pairs a Run with the task that yields its Result<BatchResult>, and the result with the run it
 * belongs to plus a settable message.
 */
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using System.Threading.Tasks;

namespace BelneLia.SimulationService.Simulators
{
    public class BatchRun
    {
        public Run Run { get; private set; }
        public Task<Result<BatchResult>> Task { get; private set; }
        public BatchRun(Run run, Task<Result<BatchResult>> task)
        {
            Run = run;
            Task = task;
        }
    }

    public class BatchResult
    {
        public Run Run { get; private set; }
        public string Message { get; set; }
        public BatchResult(Run run)
        {
            Run = run;
        }
    }
}
