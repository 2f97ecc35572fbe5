/*
 * Starts watching the given triggers and invokes onTriggered with the definition that fired and a
 * cancellation token; the source is disposed asynchronously.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public interface ITriggerSource : IAsyncDisposable
{
    Task StartAsync(
        IEnumerable<TriggerDefinition> triggers,
        Func<TriggerDefinition, CancellationToken, Task> onTriggered,
        CancellationToken cancellationToken);
}
