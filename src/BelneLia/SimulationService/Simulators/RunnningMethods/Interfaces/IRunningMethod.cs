/*
 * Contract for a strategy that executes a list of runs against a base case file, configured by
 * options, diagnostics, a request id, a notification hub and variable definitions, and stopped
 * asynchronously or by killing its simulators.
 */
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelneLia.SimulationService.Simulators.RunnningMethods.Interfaces
{
    public interface IRunningMethod
    {
        ExecutionOptions Options { get; set; }

        void Run(string baseCaseFilePath, List<Run> runs);

        Diagnostics Diagnostics { get; set; }

        Guid ScenarioExecutionRequestId { get; set; }

        NotificationsHub HubContext { get; set; }

        Dictionary<string, VariableDefinition> InMemoryVariableDefinitions { get; set; }

        Task Stop();

        void KillSimulators();
    }
}
