using System.Diagnostics;
using System.Threading.Channels;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Infrastructure.Windows;

internal sealed class TriggerCallbackDispatcher : IAsyncDisposable
{
    private readonly Channel<TriggerDefinition> _queue = Channel.CreateUnbounded<TriggerDefinition>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly Func<TriggerDefinition, CancellationToken, Task> _onTriggered;
    private readonly CancellationToken _cancellationToken;
    private readonly Task _worker;

    public TriggerCallbackDispatcher(
        Func<TriggerDefinition, CancellationToken, Task> onTriggered,
        CancellationToken cancellationToken)
    {
        _onTriggered = onTriggered ?? throw new ArgumentNullException(nameof(onTriggered));
        _cancellationToken = cancellationToken;
        _worker = Task.Run(RunAsync, CancellationToken.None);
    }

    public void Queue(TriggerDefinition trigger)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        _queue.Writer.TryWrite(trigger);
    }

    public async ValueTask DisposeAsync()
    {
        _queue.Writer.TryComplete();
        await _worker.ConfigureAwait(false);
    }

    private async Task RunAsync()
    {
        await foreach (var trigger in _queue.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                continue;
            }

            try
            {
                await _onTriggered(trigger, _cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Trace.TraceError($"Trigger '{trigger.Name}' callback failed: {exception}");
            }
        }
    }
}
