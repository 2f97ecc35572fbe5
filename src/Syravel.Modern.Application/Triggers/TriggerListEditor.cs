/*
 * Edits in-memory trigger lists and finds trigger hotkeys that are used more than once. Every edit
 * returns a new list and leaves the input sequence as it was. Trigger names are matched
 * case-insensitively in all edits. Duplicate detection first normalizes each hotkey string, so
 * that spelling, case and modifier order do not hide a clash.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public sealed class TriggerListEditor
{
    /// <summary>
    /// Only HotKey-type triggers with a non-blank normalized key are compared, and each group of
    /// two or more gives one message. That message names the group's first trigger in input order,
    /// then the others, and quotes the first trigger's raw Data. For example, "Ctrl+Shift+F1" and
    /// "shift+control+f1" both normalize to "CONTROL+F1+SHIFT".
    /// </summary>
    public static IReadOnlyList<string> FindDuplicateHotKeys(IEnumerable<TriggerDefinition> triggers)
    {
        ArgumentNullException.ThrowIfNull(triggers);

        return triggers
            .Where(trigger => trigger.Type == TriggerType.HotKey)
            .Select(trigger => new { Trigger = trigger, NormalizedHotKey = NormalizeHotKey(trigger.Data) })
            .Where(item => !string.IsNullOrWhiteSpace(item.NormalizedHotKey))
            .GroupBy(item => item.NormalizedHotKey, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group =>
            {
                var first = group.First().Trigger;
                var others = group.Skip(1).Select(item => item.Trigger.Name).ToArray();
                return $"Hotkey '{first.Data}' is already used by {first.Name} and {string.Join(", ", others)}.";
            })
            .ToList();
    }

    /// <summary>
    /// Every trigger with the same name is dropped and the new one is appended at the end, so a
    /// replaced trigger loses its position. A blank name removes nothing, and the trigger is just
    /// appended.
    /// </summary>
    public IReadOnlyList<TriggerDefinition> AddOrReplace(IEnumerable<TriggerDefinition> triggers, TriggerDefinition trigger)
    {
        ArgumentNullException.ThrowIfNull(triggers);
        ArgumentNullException.ThrowIfNull(trigger);

        var result = RemoveByName(triggers, trigger.Name).ToList();
        result.Add(trigger);
        return result;
    }

    public IReadOnlyList<TriggerDefinition> ReplaceByName(
        IEnumerable<TriggerDefinition> triggers,
        string triggerName,
        TriggerDefinition replacement)
    {
        ArgumentNullException.ThrowIfNull(triggers);
        ArgumentNullException.ThrowIfNull(replacement);

        // With a blank name there is nothing to match in place, so the replacement is appended
        // instead.
        if (string.IsNullOrWhiteSpace(triggerName))
        {
            return AddOrReplace(triggers, replacement);
        }

        var source = triggers.ToList();
        var existingIndex = source.FindIndex(trigger => string.Equals(trigger.Name, triggerName, StringComparison.OrdinalIgnoreCase));
        if (existingIndex < 0)
        {
            return AddOrReplace(source, replacement);
        }

        // This counts the triggers that survive before the old position, which is where the
        // replacement must go once both old-name and new-name matches are removed. For example,
        // replacing "C" in [A, B, C] with a trigger named "A" gives existingIndex 2 and
        // insertIndex 1 (A is dropped), so the result is [B, A'].
        var insertIndex = source
            .Take(existingIndex)
            .Count(trigger => !NameMatches(trigger, triggerName) && !NameMatches(trigger, replacement.Name));

        var result = source
            .Where(trigger => !NameMatches(trigger, triggerName) && !NameMatches(trigger, replacement.Name))
            .ToList();

        result.Insert(insertIndex, replacement);
        return result;
    }

    public IReadOnlyList<TriggerDefinition> RemoveByName(IEnumerable<TriggerDefinition> triggers, string triggerName)
    {
        ArgumentNullException.ThrowIfNull(triggers);

        // A blank name matches nothing, so only a copy of the list comes back.
        return string.IsNullOrWhiteSpace(triggerName)
            ? triggers.ToList()
            : triggers.Where(trigger => !string.Equals(trigger.Name, triggerName, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static bool NameMatches(TriggerDefinition trigger, string triggerName) =>
        string.Equals(trigger.Name, triggerName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splitting on '+', trimming, dropping empty pieces and then sorting makes "Shift+Ctrl+A" and
    /// "a + control + shift" equal. A blank value maps to empty, which FindDuplicateHotKeys then
    /// ignores.
    /// </summary>
    private static string NormalizeHotKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var parts = value
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeHotKeyPart)
            .Order(StringComparer.OrdinalIgnoreCase);

        return string.Join("+", parts);
    }

    /// <summary>
    /// Left and right modifier variants fold into one name, so LShiftKey and RShiftKey count as the
    /// same key.
    /// </summary>
    private static string NormalizeHotKeyPart(string value) =>
        value.Trim().ToUpperInvariant() switch
        {
            "CTRL" or "CONTROL" or "CONTROLKEY" or "L_CONTROLKEY" or "R_CONTROLKEY" or "LCONTROLKEY" or "RCONTROLKEY" => "CONTROL",
            "SHIFT" or "SHIFTKEY" or "LSHIFTKEY" or "RSHIFTKEY" => "SHIFT",
            "MENU" or "ALT" or "LMENU" or "RMENU" => "ALT",
            "LWIN" or "RWIN" or "WINDOWS" or "WIN" => "WINDOWS",
            "ENTER" => "RETURN",
            var normalized => normalized
        };
}
