using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// The structure of a case: a tree of simulation objects, where flowsheet objects hold their
    /// blocks and streams.
    /// </summary>
    public class SimulationCase
    {
        public string CaseName { get; set; }
        public string CaseType { get; set; }
        public string BaseCaseFilePath { get; set; }
        public string SimCaseLicenses { get; set; }
        public ICollection<SimulationObject> SimulationObjects { get; set; } = new List<SimulationObject>();

        /// <summary>
        /// Finds an object by its dot-joined name, e.g. "H1.S1" is S1 inside H1; null when the
        /// case has no such object.
        /// </summary>
        public SimulationObject FindSimulationObject(string name)
        {
            SimulationObject found = null;
            var objects = SimulationObjects;
            foreach (var part in name.Split('.'))
            {
                found = objects?.FirstOrDefault(o => o.Name == part);
                if (found == null)
                {
                    return null;
                }
                objects = found.SimulationObjects;
            }
            return found;
        }

        /// <summary>
        /// Links every object to the flowsheet object that holds it.
        /// </summary>
        public void FixHierarchyReferences()
        {
            FixHierarchyReferences(SimulationObjects, null);
        }

        private static void FixHierarchyReferences(IEnumerable<SimulationObject> objects, SimulationObject parent)
        {
            foreach (var simulationObject in objects ?? Enumerable.Empty<SimulationObject>())
            {
                simulationObject.Parent = parent;
                FixHierarchyReferences(simulationObject.SimulationObjects, simulationObject);
            }
        }
    }

    public class SimulationObject
    {
        public int SimulationObjectId { get; set; }
        public string Name { get; set; }
        public ICollection<SimulationObject> SimulationObjects { get; set; } = new List<SimulationObject>();

        [JsonIgnore]
        public SimulationObject Parent { get; set; }
    }
}
