namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// A case variable: an input when independent, a result when dependent. Identifier is the
    /// simulator's path of the variable.
    /// </summary>
    public class VariableDefinition
    {
        public int VariableDefinitionId { get; set; }
        public bool IsDependent { get; set; }
        public string Identifier { get; set; }
        public string Unit { get; set; }
        public string MinValue { get; set; }
        public string MaxValue { get; set; }
        public string BaseValue { get; set; }
    }
}
