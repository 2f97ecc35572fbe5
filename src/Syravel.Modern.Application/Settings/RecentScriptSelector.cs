/*
 * Turns the recent-script list into a one-based numbered menu and maps a typed number back to its
 * path. Both methods read the same RecentScriptPaths, so menu numbers and choices line up.
 */
namespace Syravel.Modern.Application.Settings;

public sealed class RecentScriptSelector
{
    public string FormatMenu(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var paths = settings.RecentScriptPaths ?? [];
        if (paths.Count == 0)
            return "No recent scripts.";

        // For example, ["a", "b"] produces "1. a" and "2. b" on separate lines.
        return string.Join(
            Environment.NewLine,
            paths.Select((path, index) => $"{index + 1}. {path}"));
    }

    public string? Select(AppSettings settings, string choice)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Invariant culture with NumberStyles.Integer accepts surrounding whitespace and a sign;
        // null, non-numeric or overflowing input returns null.
        if (!int.TryParse(choice, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var number))
        {
            return null;
        }

        var paths = settings.RecentScriptPaths ?? [];
        var index = number - 1;
        // "0", negative numbers and numbers past the end of the list return null rather than
        // throwing.
        return index >= 0 && index < paths.Count ? paths[index] : null;
    }
}
