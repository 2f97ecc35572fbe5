/*
 * Plays a MacroScript, the type ITriggerScriptLoader returns, with cancellation.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public interface ITriggeredScriptPlayer
{
    Task PlayAsync(MacroScript script, CancellationToken cancellationToken);
}
