/*
 * Holds named objects, each with a parent flowsheet name and its connected streams, and turns them
 * into SimulationObjectsConnectivity rows keyed by ids from a SimulationCase. Names link the two
 * sides: the case is searched by name for both objects and streams.
 */
using BelneLia.SimulationService.Entities;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Simulators.Simulators
{
    [ExcludeFromCodeCoverage]
    public class SimulationObjectsTreeConectivity {
        public SimulationObjectsTreeConectivity() {
            Streams = new HashSet<CxsStream>();
        }
        public string ParentFlowsheet { get; set; }
        public ICollection<CxsStream> Streams { get; set; }
        public string Name { get; set; }
    }
    [ExcludeFromCodeCoverage]
    public class CxsStream
    {
        public string Name { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Nullable; copied as is into each connectivity row.
        /// </summary>
        public bool? IsOutput { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public class ObjectsConnectivityList
    {
        public ObjectsConnectivityList()
        {
            SimulationObjectsTreeConectivity = new HashSet<SimulationObjectsTreeConectivity>();
        }
        public ICollection<SimulationObjectsTreeConectivity> SimulationObjectsTreeConectivity { get; set; }

        /// <summary>
        /// Emits one row per stream of each item, with the item's own id as SimulationObjectId and
        /// the stream's id as InputOutputID. Each item name must resolve in newSimCase, while an
        /// unmatched stream name just gives a null InputOutputID. Example: item B1 with streams S1
        /// and S2 gives two rows, both with B1's id.
        /// </summary>
        public ICollection<BelneLia.SimulationService.Entities.SimulationObjectsConnectivity> BuildCaseConnectivity(ref BelneLia.SimulationService.Entities.SimulationCase newSimCase) {
            List<BelneLia.SimulationService.Entities.SimulationObjectsConnectivity> connectivityList =
                new List<BelneLia.SimulationService.Entities.SimulationObjectsConnectivity>();
            foreach (var item in SimulationObjectsTreeConectivity) {
                var simObjectFromCase = newSimCase.FindSimulationObject(item.Name);

                var simObjectId = simObjectFromCase.SimulationObjectId;
                foreach (var stream in item.Streams) {
                    connectivityList.Add(new BelneLia.SimulationService.Entities.SimulationObjectsConnectivity {
                        SimulationObjectId = simObjectId,
                        InputOutputID = newSimCase.FindSimulationObject(stream.Name)?.SimulationObjectId,
                        IsOutput = stream.IsOutput,
                    });
                }
            }
            return connectivityList;
        }
    }
}
