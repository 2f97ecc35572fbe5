/*
 * Loads a script file whatever its stored form: JSON, a legacy encrypted package (a zip) or
 * legacy plain text. A blank file goes to the JSON reader, which refuses it as empty. Legacy scripts are named after the file. Workflow packages are refused,
 * because they are played by the workflow engine, not as scripts.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Scripting;

public sealed class StartupScriptLoader
{
    private readonly JsonMacroScriptSerializer _serializer = new();
    private readonly LegacyMacroScriptImporter _legacyImporter = new();

    public async Task<MacroScript> LoadAsync(string path, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Script path is required.", nameof(path));
        if (ScriptFileFormatDetector.IsWorkflowPackagePath(path))
            throw new InvalidOperationException($"'{path}' is a workflow package, not a script.");

        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        var name = Path.GetFileNameWithoutExtension(path);
        if (bytes is [(byte)'P', (byte)'K', ..])
            return _legacyImporter.ImportPackage(name, bytes);

        using var reader = new StreamReader(new MemoryStream(bytes), detectEncodingFromByteOrderMarks: true);
        var text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(text) || text.TrimStart().StartsWith('{')
            ? _serializer.Deserialize(text)
            : _legacyImporter.ImportPlainText(name, text);
    }
}
