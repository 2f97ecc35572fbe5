/*
 * A named set of triggers with a schema version. A blank name becomes "Trigger Profile", and a
 * null list becomes empty with null entries removed, so Name and Triggers are never null.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public sealed record TriggerProfile(
    string Name,
    IReadOnlyList<TriggerDefinition> Triggers,
    int SchemaVersion = TriggerProfile.CurrentSchemaVersion)
{
    public const int CurrentSchemaVersion = 1;

    public string Name { get; init; } = string.IsNullOrWhiteSpace(Name) ? "Trigger Profile" : Name;

    public IReadOnlyList<TriggerDefinition> Triggers { get; init; } =
        (Triggers ?? []).Where(trigger => trigger is not null).ToList();
}
