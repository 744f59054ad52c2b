/*
 * Base for running methods: subclasses implement Run, while shared members hold diagnostics,
 * options, the hub, variable definitions and every simulator created. Stop kills all of these
 * simulators, then waits for result consumption to finish.
 */
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Simulators;
using BelneLia.SimulationService.Simulators.RunnningMethods.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Simulators.RunningMethods
{
    [ExcludeFromCodeCoverage]
    public abstract class RunningMethod : IRunningMethod
    {
        /// <summary>
        /// Kills first, then awaits ConsumeResultsTask only when it is set and not yet completed;
        /// ExtractSimulationResultsTask is not awaited.
        /// </summary>
        public async Task Stop()
        {
            KillSimulators();

            if (ConsumeResultsTask != null && !ConsumeResultsTask.IsCompleted && !ConsumeResultsTask.IsCanceled)
                await ConsumeResultsTask;
        }

        public void KillSimulators()
        {
            foreach (var simulator in AllSimulatorsCreated)
            {
                if (simulator != null)
                    simulator.Kill();
            }
            // The bag is emptied after killing, so a later KillSimulators or Stop does not kill
            // the same simulators again.
            while (AllSimulatorsCreated.Count > 0)
            {
                AllSimulatorsCreated.TryTake(out _);
            }

        }

        public abstract void Run(string baseCaseFilePath, List<Run> runs);
        public Diagnostics Diagnostics { get; set; }
        public ExecutionOptions Options { get; set; }
        public ConcurrentBag<ISimulator> AllSimulatorsCreated { get; set; } = new ConcurrentBag<ISimulator>();

        public Task ConsumeResultsTask { get; set; }
        public Task ExtractSimulationResultsTask { get; set; }
        public Guid ScenarioExecutionRequestId { get; set; }
        public NotificationsHub HubContext { get; set; }
        public Dictionary<string, VariableDefinition> InMemoryVariableDefinitions { get; set; }
    }
}
