/*
 * Seeds the recent-scripts list from legacy paths only when the current settings hold no non-blank
 * recent path, so an existing list is never overwritten.
 */
namespace Syravel.Modern.Application.Settings;

public static class LegacyRecentScriptsMigration
{
    public static AppSettings Apply(
        AppSettings settings,
        IEnumerable<string> legacyScriptPaths,
        int maxRecentScripts = 10)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(legacyScriptPaths);

        if (settings.RecentScriptPaths?.Any(path => !string.IsNullOrWhiteSpace(path)) == true)
            return settings;

        // For example, ["x", " X ", "", "y"] yields ["x", "y"]; a maxRecentScripts of zero or less
        // still keeps one path.
        var recentPaths = legacyScriptPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, maxRecentScripts))
            .ToList();

        // If nothing survives filtering, the original settings instance is returned unchanged.
        return recentPaths.Count == 0
            ? settings
            : settings with { RecentScriptPaths = recentPaths };
    }
}
