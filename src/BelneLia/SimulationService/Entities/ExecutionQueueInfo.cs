namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// A request waiting in an execution sequence.
    /// </summary>
    public class ExecutionQueueInfo
    {
    }
}
