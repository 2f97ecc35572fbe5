/*
 * Plays a TriggerBinding, the type ITriggerBindingLoader returns, with cancellation.
 */
namespace Syravel.Modern.Application.Triggers;

public interface ITriggeredBindingPlayer
{
    Task PlayAsync(TriggerBinding binding, CancellationToken cancellationToken);
}
