/*
 * Result data: a convergence flag, a collection of variable values and an IsCustom flag.
 */
using BelneLia.SimulationService.Entities;
using System.Collections.Generic;

namespace BelneLia.SimulationService.Simulators
{
    public class ConvergedResult
    {
        public bool IsConverged { get; set; }
        public ICollection<VariableValue> Values { get; set; }
        public bool IsCustom { get; set; }
    }
}
