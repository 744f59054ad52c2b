/*
 * Contract for an engine that runs one input file, returns result file paths and can be killed.
 */
using BelneLia.SimulationService.DiagnosticTools.Utils;

namespace BelneLia.SimulationService.Simulators.AspenPlus
{
    public interface IAspenPlusEngine
    {
        int InstanceId { get; }

        bool SupportsEditRun { get; }

        Result<APResult> RunEngine(string inputFilePath);

        void Kill();
    }
}
