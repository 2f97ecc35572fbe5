/*
 * Turns a key name into a Win32 virtual-key code between 1 and 255. Parse trims the name and
 * strips an optional VK_ prefix, then special-cases single digits. It tries aliases, decimal
 * numbers and Windows Forms Keys member names, and retries without underscores. Anything
 * unresolved throws ArgumentException.
 */
using WindowsForms = System.Windows.Forms;

namespace Syravel.Modern.Infrastructure.Windows;

public static class WindowsVirtualKeyMapper
{
    /// <summary>
    /// Case-insensitive aliases for names the Keys enum spells differently. "CTRL" maps to
    /// ControlKey (17) rather than the Keys.Control modifier flag, 0x20000, which the range check
    /// would reject.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, WindowsForms.Keys> Aliases = new Dictionary<string, WindowsForms.Keys>(StringComparer.OrdinalIgnoreCase)
    {
        ["RETURN"] = WindowsForms.Keys.Return,
        ["ENTER"] = WindowsForms.Keys.Enter,
        ["ESC"] = WindowsForms.Keys.Escape,
        ["ESCAPE"] = WindowsForms.Keys.Escape,
        ["CONTROL"] = WindowsForms.Keys.ControlKey,
        ["CTRL"] = WindowsForms.Keys.ControlKey,
        ["SHIFT"] = WindowsForms.Keys.ShiftKey,
        ["MENU"] = WindowsForms.Keys.Menu,
        ["ALT"] = WindowsForms.Keys.Menu,
        ["LSHIFT"] = WindowsForms.Keys.LShiftKey,
        ["RSHIFT"] = WindowsForms.Keys.RShiftKey,
        ["LCONTROL"] = WindowsForms.Keys.LControlKey,
        ["RCONTROL"] = WindowsForms.Keys.RControlKey,
        ["LMENU"] = WindowsForms.Keys.LMenu,
        ["RMENU"] = WindowsForms.Keys.RMenu,
        ["KANA"] = WindowsForms.Keys.KanaMode,
        ["HANGEUL"] = WindowsForms.Keys.KanaMode,
        ["HANGUL"] = WindowsForms.Keys.KanaMode,
        ["JUNJA"] = WindowsForms.Keys.JunjaMode,
        ["FINAL"] = WindowsForms.Keys.FinalMode,
        ["HANJA"] = WindowsForms.Keys.HanjaMode,
        ["KANJI"] = WindowsForms.Keys.KanjiMode,
        ["CONVERT"] = WindowsForms.Keys.IMEConvert,
        ["NONCONVERT"] = WindowsForms.Keys.IMENonconvert,
        ["ACCEPT"] = WindowsForms.Keys.IMEAccept,
        ["MODECHANGE"] = WindowsForms.Keys.IMEModeChange,
        ["MEDIAPREVTRACK"] = WindowsForms.Keys.MediaPreviousTrack,
        ["LAUNCHMEDIASELECT"] = WindowsForms.Keys.SelectMedia,
        ["LAUNCHAPP1"] = WindowsForms.Keys.LaunchApplication1,
        ["LAUNCHAPP2"] = WindowsForms.Keys.LaunchApplication2,
        ["EREOF"] = WindowsForms.Keys.EraseEof,
        ["NONAME"] = WindowsForms.Keys.NoName
    };

    public static int Parse(string keyName)
    {
        if (string.IsNullOrWhiteSpace(keyName))
        {
            throw new ArgumentException("Key name is required.", nameof(keyName));
        }

        var normalized = keyName.Trim();
        var hasVirtualKeyPrefix = normalized.StartsWith("VK_", StringComparison.OrdinalIgnoreCase);
        if (hasVirtualKeyPrefix)
        {
            normalized = normalized[3..];
        }

        // Gives "VK_7" the digit key, D0 + 7 = 55, while a bare "7" falls through to the numeric
        // path and means code 7.
        if (hasVirtualKeyPrefix && normalized.Length == 1 && char.IsAsciiDigit(normalized[0]))
        {
            return (int)WindowsForms.Keys.D0 + (normalized[0] - '0');
        }

        if (TryParseNamedKey(normalized, out var key))
        {
            return (int)key;
        }

        // Second try for underscored names: "VK_MEDIA_NEXT_TRACK" fails as "MEDIA_NEXT_TRACK" but
        // resolves as "MEDIANEXTTRACK" to code 176.
        var withoutUnderscores = normalized.Replace("_", string.Empty, StringComparison.Ordinal);
        if (!string.Equals(withoutUnderscores, normalized, StringComparison.Ordinal) &&
            TryParseNamedKey(withoutUnderscores, out key))
        {
            return (int)key;
        }

        throw new ArgumentException($"Unsupported key name '{keyName}'.", nameof(keyName));
    }

    private static bool TryParseNamedKey(string value, out WindowsForms.Keys key)
    {
        // Alias values return before the range check.
        if (Aliases.TryGetValue(value, out key))
        {
            return true;
        }

        // Decimal strings are taken as raw codes ahead of enum parsing. Otherwise names such as
        // "A" are resolved case-insensitively through the Keys enum.
        var parsedNative = int.TryParse(value, out var vk);
        if (!parsedNative && !Enum.TryParse<WindowsForms.Keys>(value, ignoreCase: true, out key))
        {
            key = default;
            return false;
        }

        vk = parsedNative ? vk : (int)key;
        key = (WindowsForms.Keys)vk;
        // Keeps only single virtual-key codes: "0", "256", "-5" and modifier flags such as
        // Keys.Shift (0x10000) all fail.
        if (vk is <= 0 or > 255)
        {
            key = default;
            return false;
        }

        return true;
    }
}
