/*
 * Contract shared by simulators: run a case, extract values, structure and connectivity, expose
 * the process id and liveness, and kill or dispose. ExtractCaseConnectivity takes the case by ref,
 * so an implementation may replace it.
 */
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using System;
using System.Collections.Generic;

namespace BelneLia.SimulationService.Simulators
{
    public interface ISimulator : IDisposable
    {
        bool IsDisposed { get; set; }

        Diagnostics Diagnostics { get; set; }

        ICollection<VariableDefinition> VariablesToExtract { get; set; }

        Result Run(Entities.Run run);

        Result ExtractVariablesValues();

        Result ExtractCaseStructure();

        Result ExtractCaseConnectivity(ref SimulationCase simulationCase);

        int GetSimulatorProcessId();

        void Kill();

        int ProcessId { get; }

        bool IsProcessAlive();
    }
}
