/*
 * Loads the MacroScript at a given path, the type ITriggeredScriptPlayer plays.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public interface ITriggerScriptLoader
{
    Task<MacroScript> LoadAsync(string scriptPath, CancellationToken cancellationToken);
}
