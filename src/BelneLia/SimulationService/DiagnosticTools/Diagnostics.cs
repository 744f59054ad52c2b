using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BelneLia.SimulationService.DiagnosticTools
{
    /// <summary>
    /// Keeps the simulator processes it is told to track until told to stop tracking them.
    /// </summary>
    public class Diagnostics
    {
        private ConcurrentDictionary<int, bool> TrackedProcesses { get; } = new ConcurrentDictionary<int, bool>();

        internal ICollection<int> TrackedProcessIds => TrackedProcesses.Keys;

        public void Track(int processId)
        {
            TrackedProcesses[processId] = true;
        }

        public void StopTrackingForProcessId(int processId)
        {
            TrackedProcesses.TryRemove(processId, out _);
        }
    }
}
