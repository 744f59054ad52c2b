/*
 * Pairs a value, held as text, with the definition of the variable it belongs to.
 */
namespace BelneLia.SimulationService.Entities
{
    public class VariableValue
    {
        public string Value { get; set; }
        public VariableDefinition VariableDefinition { get; set; }
    }
}
