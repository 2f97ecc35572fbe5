/*
 * Adapts the startup script loader to the trigger script loader interface, passing the path and
 * cancellation token straight through, so validation and parsing are left entirely to that loader.
 */
using Syravel.Modern.Application.Scripting;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public sealed class StartupTriggerScriptLoader : ITriggerScriptLoader
{
    private readonly StartupScriptLoader _startupScriptLoader;

    public StartupTriggerScriptLoader(StartupScriptLoader startupScriptLoader)
    {
        _startupScriptLoader = startupScriptLoader ?? throw new ArgumentNullException(nameof(startupScriptLoader));
    }

    public Task<MacroScript> LoadAsync(string scriptPath, CancellationToken cancellationToken)
    {
        return _startupScriptLoader.LoadAsync(scriptPath, cancellationToken);
    }
}
