namespace Syravel.Modern.Domain;

/// <summary>
/// Reads and writes the playback timing mode kept in script and workflow metadata.
/// </summary>
public static class PlaybackTimingMetadata
{
    public const string ModeKey = "compatibility.playbackTimingMode";

    public static PlaybackTimingMode GetMode(IReadOnlyDictionary<string, string>? metadata) =>
        metadata is not null &&
        metadata.TryGetValue(ModeKey, out var value) &&
        Enum.TryParse<PlaybackTimingMode>(value, true, out var mode) &&
        Enum.IsDefined(mode)
            ? mode
            : PlaybackTimingMode.Compatible;

    public static IReadOnlyDictionary<string, string> WithMode(IReadOnlyDictionary<string, string>? metadata, PlaybackTimingMode mode) =>
        new Dictionary<string, string>(metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
        {
            [ModeKey] = mode.ToString(),
        };
}
