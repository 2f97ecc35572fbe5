using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Infrastructure.Windows;

/// <summary>
/// A trigger source that polls on a background loop, one second apart by default, and hands every
/// trigger a poll reports to the callback; disposing cancels the loop and waits for it.
/// </summary>
public abstract class PollingTriggerSource : ITriggerSource
{
    private readonly TimeSpan _pollInterval;
    private CancellationTokenSource? _cancellation;
    private Task? _loop;

    protected PollingTriggerSource(TimeSpan? pollInterval)
    {
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(1);
    }

    public async Task StartAsync(
        IEnumerable<TriggerDefinition> triggers,
        Func<TriggerDefinition, CancellationToken, Task> onTriggered,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(triggers);
        ArgumentNullException.ThrowIfNull(onTriggered);
        var poll = await CreatePollAsync(triggers.ToList(), cancellationToken);
        if (poll is null)
        {
            return;
        }

        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _loop = Task.Run(() => PollAsync(poll, onTriggered, _cancellation.Token), CancellationToken.None);
    }

    public async ValueTask DisposeAsync()
    {
        if (_cancellation is null)
        {
            return;
        }

        await _cancellation.CancelAsync();
        try
        {
            await _loop!;
        }
        catch (OperationCanceledException)
        {
        }

        _cancellation.Dispose();
    }

    /// <summary>
    /// Returns the poll that reports the triggers fired since the previous poll, or null when no
    /// trigger is of this source's kind.
    /// </summary>
    protected abstract Task<Func<CancellationToken, Task<IReadOnlyList<TriggerDefinition>>>?> CreatePollAsync(
        IReadOnlyList<TriggerDefinition> triggers,
        CancellationToken cancellationToken);

    private async Task PollAsync(
        Func<CancellationToken, Task<IReadOnlyList<TriggerDefinition>>> poll,
        Func<TriggerDefinition, CancellationToken, Task> onTriggered,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            foreach (var trigger in await poll(cancellationToken))
            {
                try
                {
                    await onTriggered(trigger, cancellationToken);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    System.Diagnostics.Trace.TraceError($"Trigger '{trigger.Name}' callback failed: {ex}");
                }
            }

            await Task.Delay(_pollInterval, cancellationToken);
        }
    }
}
