/*
 * Loads the saved trigger definitions as a read-only list and saves a given sequence of them in
 * one call.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public interface ITriggerDefinitionStore
{
    Task<IReadOnlyList<TriggerDefinition>> LoadAsync(CancellationToken cancellationToken);

    Task SaveAsync(
        IEnumerable<TriggerDefinition> triggers,
        CancellationToken cancellationToken);
}
