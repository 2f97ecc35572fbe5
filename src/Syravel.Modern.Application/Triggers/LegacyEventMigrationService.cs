/*
 * Imports a legacy XML event list the first time it is needed. If the store already holds
 * triggers, or no legacy file exists, the stored list is returned unchanged and Migrated is false.
 * Otherwise the imported triggers are saved and returned with Migrated true and the profile name
 * as SourceName.
 */
namespace Syravel.Modern.Application.Triggers;

public sealed class LegacyEventMigrationService
{
    private readonly ITriggerDefinitionStore _store;
    private readonly LegacyEventXmlImporter _importer;

    public LegacyEventMigrationService(ITriggerDefinitionStore store, LegacyEventXmlImporter importer)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _importer = importer ?? throw new ArgumentNullException(nameof(importer));
    }

    public async Task<LegacyEventMigrationResult> LoadOrMigrateAsync(string legacyEventsPath, CancellationToken cancellationToken)
    {
        var current = (await _store.LoadAsync(cancellationToken)).ToList();
        if (current.Count > 0 || string.IsNullOrWhiteSpace(legacyEventsPath) || !File.Exists(legacyEventsPath))
        {
            return new LegacyEventMigrationResult(current, false, string.Empty);
        }

        var profile = _importer.Import(await File.ReadAllTextAsync(legacyEventsPath, cancellationToken));
        // An XML file with no usable events saves nothing, so the store stays empty and the import
        // runs again on the next call.
        if (profile.Triggers.Count == 0)
        {
            return new LegacyEventMigrationResult(current, false, string.Empty);
        }

        await _store.SaveAsync(profile.Triggers, cancellationToken);
        return new LegacyEventMigrationResult(profile.Triggers, true, profile.Name);
    }
}

public sealed record LegacyEventMigrationResult(
    IReadOnlyList<Syravel.Modern.Domain.TriggerDefinition> Triggers,
    bool Migrated,
    string SourceName);
