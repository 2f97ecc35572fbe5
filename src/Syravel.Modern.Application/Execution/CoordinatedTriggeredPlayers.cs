/*
 * Wraps triggered script and binding players so every triggered playback goes through the shared
 * ExecutionCoordinator queue and waits its turn instead of overlapping with other playback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Execution;

public sealed class CoordinatedTriggeredScriptPlayer : ITriggeredScriptPlayer
{
    private readonly ExecutionCoordinator _coordinator;
    private readonly ITriggeredScriptPlayer _inner;

    public CoordinatedTriggeredScriptPlayer(
        ExecutionCoordinator coordinator,
        ITriggeredScriptPlayer inner)
    {
        _coordinator = coordinator
            ?? throw new ArgumentNullException(nameof(coordinator));
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public async Task PlayAsync(MacroScript script, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(script);
        // Queued mode waits for the gate and lease rather than reporting Busy. The only outcomes
        // are Completed, Cancelled, or an exception from the inner player, which passes through
        // unchanged.
        var status = await _coordinator.RunQueuedAsync(
            token => _inner.PlayAsync(script, token),
            cancellationToken);
        if (status == ExecutionRunStatus.Cancelled)
        {
            // Cancelled is turned back into an exception carrying an already-cancelled token, so
            // callers see cancellation as an OperationCanceledException rather than a silent
            // return.
            throw new OperationCanceledException(new CancellationToken(canceled: true));
        }
    }
}

public sealed class CoordinatedTriggeredBindingPlayer : ITriggeredBindingPlayer
{
    private readonly ExecutionCoordinator _coordinator;
    private readonly ITriggeredBindingPlayer _inner;

    public CoordinatedTriggeredBindingPlayer(
        ExecutionCoordinator coordinator,
        ITriggeredBindingPlayer inner)
    {
        _coordinator = coordinator
            ?? throw new ArgumentNullException(nameof(coordinator));
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public async Task PlayAsync(TriggerBinding binding, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // Same coordination as the script player: the binding is captured in the lambda and played
        // only once the coordinator grants the run.
        var status = await _coordinator.RunQueuedAsync(
            token => _inner.PlayAsync(binding, token),
            cancellationToken);
        if (status == ExecutionRunStatus.Cancelled)
        {
            throw new OperationCanceledException(new CancellationToken(canceled: true));
        }
    }
}
