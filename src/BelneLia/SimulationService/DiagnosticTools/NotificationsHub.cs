namespace BelneLia.SimulationService.DiagnosticTools
{
    /// <summary>
    /// The channel a running method reports progress on; the service that hosts it hands it in.
    /// </summary>
    public class NotificationsHub
    {
    }
}
