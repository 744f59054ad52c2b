using System.Collections.Generic;

namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// One execution of a case with its own variable values.
    /// </summary>
    public class Run
    {
        public int RunId { get; set; }
        public ICollection<VariableValue> VariableValues { get; set; } = new List<VariableValue>();

        /// <summary>
        /// Where the run's result files were left.
        /// </summary>
        public string GeneratedFileName { get; set; }
    }
}
