/*
 * Persists AppSettings as indented camelCase JSON at one fixed path. Loading returns defaults when
 * the file is absent or is not valid JSON. Otherwise it passes the result through Normalize, so
 * out-of-range numbers, blank hot keys, undefined enum values and duplicate recent paths never
 * reach callers. Saving writes to a uniquely named temporary file beside the target and then moves
 * it over the target, so a failed or cancelled write leaves the previous file in place.
 */
using System.Text.Json;
using Syravel.Modern.Application.Ai;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Settings;

public sealed class JsonAppSettingsStore : IAppSettingsStore
{
    /// <summary>
    /// Load and save share these options, so property names match in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private readonly string _filePath;

    public JsonAppSettingsStore(string filePath)
    {
        // A null, empty or whitespace path is rejected at construction rather than at first use.
        _filePath = !string.IsNullOrWhiteSpace(filePath)
            ? filePath
            : throw new ArgumentException("Settings file path is required.", nameof(filePath));
    }

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath))
            return new AppSettings();

        try
        {
            await using var stream = File.OpenRead(_filePath);
            // A JSON literal null deserializes to null and is replaced by defaults; only
            // JsonException is caught, so I/O and access errors still reach the caller.
            var settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, Options, cancellationToken)
                .ConfigureAwait(false) ?? new AppSettings();
            return Normalize(settings);
        }
        catch (JsonException)
        {
            return new AppSettings();
        }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // The random GUID suffix keeps concurrent saves from sharing one temporary file.
        var temporaryPath = $"{_filePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = File.Create(temporaryPath))
                await JsonSerializer.SerializeAsync(stream, settings, Options, cancellationToken).ConfigureAwait(false);

            // A cancellation that arrives after writing has finished still stops before the target
            // is replaced.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, _filePath, overwrite: true);
        }
        finally
        {
            // This runs after a successful move too; the temporary path is then gone, and
            // File.Delete does nothing for a missing file.
            TryDeleteTemporaryFile(temporaryPath);
        }
    }

    /// <summary>
    /// Cleanup errors are swallowed so they never replace the exception thrown by the save itself.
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

    private static AppSettings Normalize(AppSettings settings)
    {
        var fallback = new AppSettings();
        // Each field is clamped or defaulted on its own. For example, a stored RepeatPlaybackCount
        // of 5000 loads as 999, -3 loads as 0, and a speed of 0 becomes 0.01. Recent paths lose
        // blank entries and case-only duplicates, keeping the first one, while a null list stays
        // null.
        return settings with
        {
            RepeatPlaybackCount = Math.Clamp(settings.RepeatPlaybackCount, 0, 999),
            PlaybackSpeedMultiplier = Math.Clamp(settings.PlaybackSpeedMultiplier, 0.01m, 100),
            PlaybackStartDelaySeconds = Math.Clamp(settings.PlaybackStartDelaySeconds, 0, 3600),
            RecordingStartDelaySeconds = Math.Clamp(settings.RecordingStartDelaySeconds, 0, 3600),
            MouseMoveRecordingPrecision = Math.Clamp(settings.MouseMoveRecordingPrecision, 1, 100),
            StartRecordingHotKey = DefaultIfBlank(settings.StartRecordingHotKey, fallback.StartRecordingHotKey),
            StopRecordingHotKey = DefaultIfBlank(settings.StopRecordingHotKey, fallback.StopRecordingHotKey),
            StartPlaybackHotKey = DefaultIfBlank(settings.StartPlaybackHotKey, fallback.StartPlaybackHotKey),
            StopPlaybackHotKey = DefaultIfBlank(settings.StopPlaybackHotKey, fallback.StopPlaybackHotKey),
            AiModel = DefaultIfBlank(settings.AiModel, AiPlanningOptions.DefaultModel),
            AiAgentMaxTurns = Math.Clamp(settings.AiAgentMaxTurns, 1, 30),
            NewMacroPlaybackTimingMode = Enum.IsDefined(settings.NewMacroPlaybackTimingMode)
                ? settings.NewMacroPlaybackTimingMode
                : PlaybackTimingMode.Accurate,
            LanguageCode = Localization.SupportedLanguageCatalog.NormalizeCode(settings.LanguageCode),
            RecentScriptPaths = settings.RecentScriptPaths?
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }

    /// <summary>
    /// A non-blank value comes back trimmed, so " F9 " becomes "F9"; a whitespace-only value takes
    /// the default.
    /// </summary>
    private static string DefaultIfBlank(string value, string defaultValue)
        => !string.IsNullOrWhiteSpace(value) ? value.Trim() : defaultValue;
}
