/*
 * Contract for a sequence that caps parallel executions, queues execution requests against a
 * simulator limit, and stops one by key or all.
 */
using System;
using BelneLia.SimulationService.Entities;

namespace Simulators
{
    public interface IExecutionSequence 
    {
        int MaximumNumberOfParallelExecutions { get;}

        int CurrentNumberOfParallelExecutions { get; }

        object StopAll();

        void Stop(Guid key);

        bool AddToExecutionQueue(ExecutionQueueInfo executionQueueInfo, int maxNumberOfSimulators);
    }
}
