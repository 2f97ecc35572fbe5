/*
 * Loads and saves macro scripts as text files and leaves the text format to the injected
 * JsonMacroScriptSerializer. Saving creates the target's directory and writes the full text to a
 * uniquely named temporary file beside the target. It then moves that file over the target and
 * always attempts to delete the temporary file afterwards. A failed or cancelled save therefore
 * leaves an existing script untouched.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Scripting;

public sealed class JsonMacroScriptRepository : IMacroScriptRepository
{
    private readonly JsonMacroScriptSerializer _serializer;
    public JsonMacroScriptRepository(JsonMacroScriptSerializer serializer)
    {
        _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
    }

    public async Task<MacroScript> LoadAsync(string filePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Script file path is required.", nameof(filePath));

        // Nothing here catches read or deserialization errors, so a missing file or bad content
        // surfaces to the caller.
        var text = await File.ReadAllTextAsync(filePath, cancellationToken).ConfigureAwait(false);
        return _serializer.Deserialize(text);
    }

    public async Task SaveAsync(string filePath, MacroScript script, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Script file path is required.", nameof(filePath));
        ArgumentNullException.ThrowIfNull(script);

        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var temporaryPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            // Serialize runs before the file is opened, so if it throws, no temporary file is
            // created.
            await File.WriteAllTextAsync(temporaryPath, _serializer.Serialize(script), cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Moving a complete file replaces the target in one step instead of rewriting it in
            // place.
            File.Move(temporaryPath, filePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, and the delete does
            // nothing.
            TryDeleteTemporaryFile(temporaryPath);
        }
    }

    /// <summary>
    /// Only I/O and access errors are swallowed, so cleanup never hides the exception from the save
    /// itself.
    /// </summary>
    private static void TryDeleteTemporaryFile(string filePath)
    {
        try
        {
            File.Delete(filePath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
