/*
 * Adds an awaitable wait for process exit that completes on the Exited event and can be cancelled
 * by a token.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace BelneLia.SimulationService.Simulators.AspenPlus
{
    public static class ProcessExtensions
    {
        public static async Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Continuations run asynchronously, so code after the await does not run on the thread
            // raising Exited.
            var completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Events are enabled and the handler attached before HasExited is checked, so an exit
            // just after the check still completes the task.
            process.EnableRaisingEvents = true;
            EventHandler handler = (sender, args) => completionSource.TrySetResult(true);
            process.Exited += handler;
            try
            {
                if (process.HasExited)
                {
                    return;
                }

                // A cancel after the exit completed the task changes nothing; cancellation faults
                // the await with TaskCanceledException.
                using (cancellationToken.Register(() => completionSource.TrySetCanceled()))
                {
                    await completionSource.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                // The handler is detached on every path, including cancellation and early return.
                process.Exited -= handler;
            }
        }
    }
}
