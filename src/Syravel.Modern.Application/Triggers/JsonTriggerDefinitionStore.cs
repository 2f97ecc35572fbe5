/*
 * Saves trigger definitions as an indented JSON array with camel-case names and enum names as
 * strings. A missing file, a null document or malformed JSON all load as an empty list. Saving
 * writes to a uniquely named temporary file beside the target, then moves it over the target, so
 * the target is replaced in one move and is never rewritten in place.
 */
using Syravel.Modern.Domain;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syravel.Modern.Application.Triggers;

public sealed class JsonTriggerDefinitionStore : ITriggerDefinitionStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _filePath;

    public JsonTriggerDefinitionStore(string filePath)
    {
        _filePath = string.IsNullOrWhiteSpace(filePath)
            ? throw new ArgumentException("Trigger file path is required.", nameof(filePath))
            : filePath;
    }

    public async Task<IReadOnlyList<TriggerDefinition>> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath))
        {
            return [];
        }

        try
        {
            await using var stream = File.OpenRead(_filePath);
            // Null entries in the array are dropped, so callers never see a null definition.
            return await JsonSerializer.DeserializeAsync<List<TriggerDefinition>>(stream, Options, cancellationToken)
                is { } triggers
                    ? triggers.Where(trigger => trigger is not null).ToList()
                    : [];
        }
        catch (JsonException)
        {
            // Corrupt content counts as no triggers, while I/O errors still reach the caller.
            return [];
        }
    }

    public async Task SaveAsync(IEnumerable<TriggerDefinition> triggers, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(triggers);

        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The "N" format gives 32 hex digits with no hyphens. Keeping the file in the target's
        // directory keeps the move on the same volume.
        var temporaryPath = $"{_filePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            // The stream is disposed before the move, because an open file cannot be moved.
            await using (var stream = File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(stream, triggers.ToList(), Options, cancellationToken);
            }

            // Cancellation after writing leaves the existing target untouched.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, _filePath, true);
        }
        finally
        {
            // After a successful move the temporary file is gone and this does nothing. After a
            // failure it removes the partly written file.
            TryDeleteTemporaryFile(temporaryPath);
        }
    }

    /// <summary>
    /// Delete failures are swallowed so they never hide the exception that triggered the cleanup.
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
