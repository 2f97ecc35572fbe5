/*
 * Turns a TriggerDefinition into the TriggerBinding type that ITriggeredBindingPlayer plays.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public interface ITriggerBindingLoader
{
    Task<TriggerBinding> LoadAsync(TriggerDefinition trigger, CancellationToken cancellationToken);
}
