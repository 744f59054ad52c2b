/*
 * First-in first-out pool of simulators backed by a blocking queue. Get waits until a simulator is
 * put back, and both waiting and adding throw OperationCanceledException once CancellationToken is
 * cancelled.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using BelneLia.SimulationService.Simulators.AspenPlus;
using BelneLia.SimulationService.DiagnosticTools;
using System.Diagnostics.CodeAnalysis;

namespace BelneLia.SimulationService.Simulators.RunnningMethods.Pools
{
    [ExcludeFromCodeCoverage]
    public class SimpleSimulatorPool
    {
        private BlockingCollection<ISimulator> Simulators { get; set; }

        /// <summary>
        /// Set this before any call, since the default token never cancels.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        public SimpleSimulatorPool()
        {
            Simulators = new BlockingCollection<ISimulator>(new ConcurrentQueue<ISimulator>());
        }


        public ISimulator Get()
        {
            return Simulators.Take(CancellationToken);
        }

        /// <summary>
        /// Returns false at once when the pool is empty, without waiting.
        /// </summary>
        public bool TryGet(out ISimulator simulator)
        {
            return Simulators.TryTake(out simulator);
        }

        public void Put(ISimulator item)
        {
            Simulators.Add(item, CancellationToken);
        }

        /// <summary>
        /// Enumerates without removing; each simulator stops being tracked by its diagnostics
        /// before it is disposed.
        /// </summary>
        public void CloseSimulators()
        {   
            foreach (var simulator in Simulators)
            {
                simulator.Diagnostics.StopTrackingForProcessId(simulator.ProcessId);
                simulator.Dispose();
            }
        }

        /// <summary>
        /// Put runs only after action returns.
        /// </summary>
        public void BorrowSimulator(Action<ISimulator> action)
        {
            var simulator = this.Get();
            action(simulator);
            this.Put(simulator);
        }
    }
}
