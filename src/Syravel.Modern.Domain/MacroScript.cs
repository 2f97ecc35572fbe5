namespace Syravel.Modern.Domain;

/// <summary>
/// A named, ordered list of macro actions with free-form metadata. Schema version 1 is the
/// legacy-compatible form; version 2 may hold the Syravel 3 action types.
/// </summary>
public sealed record MacroScript
{
    public const int PreviousSchemaVersion = 1;
    public const int CurrentSchemaVersion = 2;

    public MacroScript(
        string name,
        IEnumerable<MacroAction> actions,
        int schemaVersion,
        IReadOnlyDictionary<string, string>? metadata)
    {
        Name = string.IsNullOrWhiteSpace(name) ? "Untitled macro" : name.Trim();
        Actions = (actions ?? throw new ArgumentNullException(nameof(actions))).ToList();
        SchemaVersion = schemaVersion;
        Metadata = new Dictionary<string, string>(metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
    }

    public string Name { get; init; }
    public IReadOnlyList<MacroAction> Actions { get; init; }
    public int SchemaVersion { get; init; }
    public IReadOnlyDictionary<string, string> Metadata { get; init; }

    public PlaybackTimingMode PlaybackTimingMode => PlaybackTimingMetadata.GetMode(Metadata);

    public MacroScript WithActions(IEnumerable<MacroAction> actions) => new(Name, actions, SchemaVersion, Metadata);

    public MacroScript WithPlaybackTimingMode(PlaybackTimingMode mode) =>
        new(Name, Actions, SchemaVersion, PlaybackTimingMetadata.WithMode(Metadata, mode));
}
