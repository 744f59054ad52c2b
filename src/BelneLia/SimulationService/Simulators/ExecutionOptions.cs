/*
 * Run settings: the maximum number of simulators and a token for cancelling.
 */
namespace BelneLia.SimulationService.Simulators
{
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    [ExcludeFromCodeCoverage]
    public class ExecutionOptions
    {
        public int MaxNumberOfSimulators { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}
