using BelneLia.SimulationService.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace BelneLia.SimulationService.Simulators
{
    /// <summary>
    /// This class is used by Aspen HYSYS simulators to parse HYSYS JSON response when 
    /// setting stream values.
    /// </summary>
    internal class SetVariableValues
    {
        public List<VariableValue> VariableValues { get; set; }
    }

    /// <summary>
    /// Holds the licence list parsed from a HYSYS JSON response; no other use appears here.
    /// </summary>
    internal class LicensesUsed
    {
        public List<string> LicenseList { get; set; }
    }

    /// <summary>
    /// This class is used by Aspen HYSYS simulators to parse HYSYS JSON response when a HYSYS error occurs.
    /// </summary>
    internal class HysysErrorMessage
    {
        public string ErrorMessage { get; set; }
        public string StackTrace { get; set; }
    }

    // JSON members that do not map to a property are treated as an error.
    internal class RequireObjectPropertiesContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Applied to every object contract, so any unexpected JSON member fails deserialization
        /// instead of being dropped silently.
        /// </summary>
        protected override JsonObjectContract CreateObjectContract(System.Type objectType)
        {
            JsonObjectContract contract = base.CreateObjectContract(objectType);
            contract.MissingMemberHandling = MissingMemberHandling.Error;
            return contract;
        }
    }
}
