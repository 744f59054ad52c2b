namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// One stream of an object: InputOutputID is the stream's object id, IsOutput its direction.
    /// </summary>
    public class SimulationObjectsConnectivity
    {
        public int SimulationObjectId { get; set; }
        public int? InputOutputID { get; set; }
        public bool? IsOutput { get; set; }
    }
}
