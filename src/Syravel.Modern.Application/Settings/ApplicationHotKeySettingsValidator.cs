/*
 * Reports when two or more of the four record and playback control hotkeys resolve to the same key
 * combination. Hotkeys are normalized by the same split, alias and sort steps as trigger hotkeys.
 * Blank hotkeys are never reported.
 */
namespace Syravel.Modern.Application.Settings;

public static class ApplicationHotKeySettingsValidator
{
    public static IReadOnlyList<string> FindDuplicateControlHotKeys(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var controls = new[]
        {
            (Label: "Start recording", HotKey: settings.StartRecordingHotKey),
            (Label: "Stop recording", HotKey: settings.StopRecordingHotKey),
            (Label: "Start playback", HotKey: settings.StartPlaybackHotKey),
            (Label: "Stop playback", HotKey: settings.StopPlaybackHotKey)
        };

        // Groups follow the array order, so the first label keeps its capital and later labels are
        // lowercased. The key is quoted from the first control's trimmed text. For example, Start
        // recording "Ctrl+R" and Stop playback "r+control" give "Start recording and stop playback
        // both use Ctrl+R."
        return controls
            .GroupBy(control => Normalize(control.HotKey), StringComparer.OrdinalIgnoreCase)
            .Where(group => !string.IsNullOrWhiteSpace(group.Key) && group.Count() > 1)
            .Select(group => string.Join(
                " and ",
                group.Select((control, index) => index == 0 ? control.Label : control.Label.ToLowerInvariant()).ToArray()) +
                " both use " + group.First().HotKey.Trim() + ".")
            .ToList();
    }

    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var parts = value
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizePart)
            .Order(StringComparer.OrdinalIgnoreCase);

        return string.Join("+", parts);
    }

    /// <summary>
    /// Only these aliases are merged here. For example, LShiftKey stays distinct from Shift, unlike
    /// in the trigger editor's table.
    /// </summary>
    private static string NormalizePart(string value) =>
        value.Trim().ToUpperInvariant() switch
        {
            "CTRL" or "CONTROL" or "CONTROLKEY" => "CONTROL",
            "SHIFT" or "SHIFTKEY" => "SHIFT",
            "MENU" or "ALT" => "ALT",
            "WINDOWS" or "WIN" => "WINDOWS",
            "ENTER" => "RETURN",
            var normalized => normalized
        };
}
