/*
 * Helpers for awaiting tasks and processes with a timeout or cancellation. WaitAsync races a task
 * against a delay linked to the caller's token and throws on timeout. WaitForExitAsync turns the
 * Exited event of a process into a task that can be cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NetRescue.Services;

internal static class TaskExtensions
{
    public static async Task<T> WaitAsync<T>(this Task<T> task, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // When the caller's token is cancelled, the delay ends early and this reports
        // OperationCanceledException rather than TimeoutException.
        if (await Task.WhenAny(task, Task.Delay(timeout, timeoutSource.Token)).ConfigureAwait(false) != task)
        {
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException();
        }

        // Once the task wins, cancelling the linked source stops the pending delay timer. A
        // timeout never cancels the task itself, so it keeps running after a TimeoutException.
        timeoutSource.Cancel();
        return await task.ConfigureAwait(false);
    }

    public static async Task WaitAsync(this Task task, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (await Task.WhenAny(task, Task.Delay(timeout, timeoutSource.Token)).ConfigureAwait(false) != task)
        {
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException();
        }

        timeoutSource.Cancel();
        await task.ConfigureAwait(false);
    }
}

internal static class ProcessExtensions
{
    public static Task WaitForExitAsync(this System.Diagnostics.Process process, CancellationToken cancellationToken)
    {
        var completion = new TaskCompletionSource<bool>();
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => completion.TrySetResult(true);
        // Checked after subscribing, so an exit that happens before Exited is hooked up still
        // completes the task. TrySetResult ignores a second completion.
        if (process.HasExited) completion.TrySetResult(true);
        if (cancellationToken.CanBeCanceled)
        {
            var registration = cancellationToken.Register(() => completion.TrySetCanceled());
            // Disposes the token registration once the task completes by any path.
            completion.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        }

        return completion.Task;
    }
}
