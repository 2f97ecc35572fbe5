/*
 * Loads a trigger's macro script by reading the whole file as text and passing it to the JSON
 * macro script serializer. A blank path is rejected before any file access. Read and parse errors
 * reach the caller.
 */
using Syravel.Modern.Application.Scripting;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public sealed class JsonTriggerScriptLoader : ITriggerScriptLoader
{
    private readonly JsonMacroScriptSerializer _serializer;

    public JsonTriggerScriptLoader(JsonMacroScriptSerializer serializer)
    {
        _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
    }

    public async Task<MacroScript> LoadAsync(string scriptPath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(scriptPath))
        {
            throw new ArgumentException("Script path is required.", nameof(scriptPath));
        }

        var json = await File.ReadAllTextAsync(scriptPath, cancellationToken);
        return _serializer.Deserialize(json);
    }
}
