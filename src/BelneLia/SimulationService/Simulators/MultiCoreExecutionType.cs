/*
 * Names three ways runs can be spread across cores.
 */
namespace BelneLia.SimulationService.Simulators
{
    public enum MultiCoreExecutionType
    {
        DelightfullyParallel,
        ProducerConsumer,
        GeneratorProducerConsumer
    }
}
