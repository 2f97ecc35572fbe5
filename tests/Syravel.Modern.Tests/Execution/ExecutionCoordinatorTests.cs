/*
 * Checks ExecutionCoordinator, which lets only one run hold a lease at a time; two coordinators on
 * the same lease file stand for two processes. The short delays give started runs time to take the
 * lease or start waiting before the checks.
 */
using Syravel.Modern.Application.Execution;

namespace Syravel.Modern.Tests.Execution;

public sealed class ExecutionCoordinatorTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("syravel-lease-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task One_playback_runs_at_a_time_within_and_across_processes()
    {
        var lease = Path.Combine(_folder, "execution.lease");
        using var first = new ExecutionCoordinator(lease);
        using var otherProcess = new ExecutionCoordinator(lease);
        var release = new TaskCompletionSource();
        // This run holds the lease until release is completed.
        var running = first.TryRunAsync(_ => release.Task, default);
        await Task.Delay(100);

        Assert.True(first.IsRunning);
        Assert.Equal(ExecutionRunStatus.Busy, await first.TryRunAsync(_ => Task.CompletedTask, default));
        Assert.Equal(ExecutionRunStatus.Busy, await otherProcess.TryRunAsync(_ => Task.CompletedTask, default));
        var order = new List<string>();
        // The queued run waits for the lease, and the order list shows it ran only after the first
        // run was released.
        var queued = otherProcess.RunQueuedAsync(_ => { order.Add("queued"); return Task.CompletedTask; }, default);
        await Task.Delay(150);
        order.Add("released");
        release.SetResult();

        Assert.Equal(ExecutionRunStatus.Completed, await running);
        Assert.Equal(ExecutionRunStatus.Completed, await queued);
        Assert.Equal(["released", "queued"], order);
        Assert.False(first.IsRunning);
    }

    [Fact]
    public async Task Stopping_cancels_active_and_queued_runs_and_other_cancellations_propagate()
    {
        using var coordinator = new ExecutionCoordinator(Path.Combine(_folder, "lease"));
        var active = coordinator.RunQueuedAsync(token => Task.Delay(Timeout.Infinite, token), default);
        var queued = coordinator.RunQueuedAsync(_ => Task.CompletedTask, default);
        await Task.Delay(100);

        // Stopping cancels the running call's token and also the call waiting behind it, and both
        // report Cancelled.
        coordinator.StopActive();

        Assert.Equal(ExecutionRunStatus.Cancelled, await active);
        Assert.Equal(ExecutionRunStatus.Cancelled, await queued);
        // A run that stops itself also ends as Cancelled.
        Assert.Equal(ExecutionRunStatus.Cancelled, await coordinator.RunQueuedAsync(async token =>
        {
            coordinator.StopActive();
            await Task.Yield();
        }, default));
        // An OperationCanceledException that did not come from a stop is expected to propagate
        // rather than become Cancelled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => coordinator.TryRunAsync(_ => throw new OperationCanceledException(new CancellationToken(true)), default));
        // The coordinator is disposed here and again by using, so a second Dispose must not throw.
        coordinator.Dispose();
        await Assert.ThrowsAsync<ObjectDisposedException>(() => coordinator.TryRunAsync(_ => Task.CompletedTask, default));
    }
}
