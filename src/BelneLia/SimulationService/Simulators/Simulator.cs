/*
 * Provides the common base for simulators: a lazily resolved process id, a guard that disposes
 * once, a liveness check, and a filter for input variables.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;

namespace BelneLia.SimulationService.Simulators
{
    [ExcludeFromCodeCoverage]
    public abstract class Simulator : ISimulator
    {
        /// <summary>
        /// -1 means unknown. Each read while the value is still -1 calls `GetSimulatorProcessId`
        /// again, and the first other value is cached until it is set back to -1.
        /// </summary>
        public int ProcessId
        {
            get
            {
                if (_processId == -1)
                {
                    _processId = GetSimulatorProcessId();
                }
                return _processId;
            }
            set => _processId = value;
        }
        public bool IsDisposed { get; set; }
        public Diagnostics Diagnostics { get; set; }
        public ICollection<VariableDefinition> VariablesToExtract { get; set; }
        protected string GeneratedTempFilePath { get; set; }

        private int _processId = -1;
        protected bool RunStarted { get; set; }
        protected bool RunCompleted { get; set; }

        public abstract Result Run(Run run);
        public abstract Result ExtractVariablesValues();
        public abstract Result ExtractCaseStructure();
        public abstract Result ExtractCaseConnectivity(ref SimulationCase simulationCase);

        public abstract int GetSimulatorProcessId();
        public abstract void Kill();

        /// <summary>
        /// `OnDispose` runs only on the first call; later calls do nothing because `IsDisposed` is
        /// already set.
        /// </summary>
        public void Dispose()
        {
            if (!IsDisposed)
            {
                OnDispose(true);
                IsDisposed = true;
            }
        }

        protected abstract void OnDispose(bool disposing);

        /// <summary>
        /// Scans every running process for a matching id; an unknown id of -1 returns false without
        /// scanning.
        /// </summary>
        public bool IsProcessAlive()
        {
            if (ProcessId != -1 && Process.GetProcesses().FirstOrDefault(p => p.Id.Equals(ProcessId)) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps only variables whose definition is not dependent, which are the ones a run sets
        /// rather than computes.
        /// </summary>
        protected ICollection<VariableValue> GetInputVariables(Run run)
        {
            return run.VariableValues.Where(x => !x.VariableDefinition.IsDependent).ToList();
        }

    }
}
