/*
 * Produces edited copies of a macro script's action list: each public operation copies the actions
 * into a new list, changes it and returns script.WithActions. Out-of-range or empty input returns
 * the same script instance unchanged. The only state kept between calls is the copy buffer, which
 * Copy fills and PasteAt reads, so PasteAt inserts nothing until a Copy has matched at least one
 * valid index. Multi-selection operations first keep only valid, distinct indexes, and the single
 * and multi moves rely on swapping neighbours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Editing;

public sealed class MacroActionListEditor
{
    /// <summary>
    /// Filled by Copy in ascending index order and replaced on every Copy; PasteAt inserts these
    /// same action references, so repeated pastes reuse them.
    /// </summary>
    private readonly List<MacroAction> _copiedActions = [];

    public bool HasCopiedActions => _copiedActions.Count > 0;

    public MacroScript DuplicateAt(MacroScript script, int zeroBasedIndex)
    {
        ArgumentNullException.ThrowIfNull(script);

        if (zeroBasedIndex < 0 || zeroBasedIndex >= script.Actions.Count)
        {
            return script;
        }

        var actions = script.Actions.ToList();
        // The same action reference is inserted right after the original; for actions [A,B,C] and
        // index 1 the result is [A,B,B,C].
        actions.Insert(zeroBasedIndex + 1, actions[zeroBasedIndex]);
        return script.WithActions(actions);
    }

    public MacroScript ReplaceAt(MacroScript script, int zeroBasedIndex, MacroAction replacement)
    {
        ArgumentNullException.ThrowIfNull(script);

        if (zeroBasedIndex < 0 || zeroBasedIndex >= script.Actions.Count)
        {
            return script;
        }

        var actions = script.Actions.ToList();
        actions[zeroBasedIndex] = replacement;
        return script.WithActions(actions);
    }

    public int Copy(MacroScript script, IEnumerable<int> zeroBasedIndexes)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(zeroBasedIndexes);

        // Cleared first, so a Copy that matches no valid index empties the buffer and turns
        // HasCopiedActions false.
        _copiedActions.Clear();
        // Sorting keeps copied actions in script order whatever order they were selected in;
        // out-of-range indexes are skipped silently.
        foreach (var index in zeroBasedIndexes.Distinct().Order())
        {
            if (index >= 0 && index < script.Actions.Count)
            {
                _copiedActions.Add(script.Actions[index]);
            }
        }

        return _copiedActions.Count;
    }

    public MacroScript PasteAt(MacroScript script, int zeroBasedIndex)
    {
        ArgumentNullException.ThrowIfNull(script);

        if (_copiedActions.Count == 0)
        {
            return script;
        }

        // An index equal to Count is allowed and appends at the end; any other out-of-range index
        // inserts at the start rather than being rejected.
        var insertIndex = zeroBasedIndex < 0 || zeroBasedIndex > script.Actions.Count
            ? 0
            : zeroBasedIndex;
        var actions = script.Actions.ToList();
        actions.InsertRange(insertIndex, _copiedActions);
        return script.WithActions(actions);
    }

    public MacroScript MoveUp(MacroScript script, int zeroBasedIndex) =>
        Move(script, zeroBasedIndex, zeroBasedIndex - 1);

    public MacroScript MoveDown(MacroScript script, int zeroBasedIndex) =>
        Move(script, zeroBasedIndex, zeroBasedIndex + 1);

    public MacroScript MoveManyUp(MacroScript script, IEnumerable<int> zeroBasedIndexes) =>
        MoveMany(script, zeroBasedIndexes, moveDown: false);

    public MacroScript MoveManyDown(MacroScript script, IEnumerable<int> zeroBasedIndexes) =>
        MoveMany(script, zeroBasedIndexes, moveDown: true);

    public MacroScript RemoveAt(MacroScript script, int zeroBasedIndex)
    {
        ArgumentNullException.ThrowIfNull(script);

        if (zeroBasedIndex < 0 || zeroBasedIndex >= script.Actions.Count)
        {
            return script;
        }

        var actions = script.Actions.ToList();
        actions.RemoveAt(zeroBasedIndex);
        return script.WithActions(actions);
    }

    public MacroScript RemoveMany(MacroScript script, IEnumerable<int> zeroBasedIndexes)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(zeroBasedIndexes);

        var indexesToRemove = zeroBasedIndexes
            .Where(index => index >= 0 && index < script.Actions.Count)
            .Distinct()
            .ToHashSet();

        if (indexesToRemove.Count == 0)
        {
            return script;
        }

        // Filtering by original position in one pass means earlier removals never shift the
        // indexes of later ones.
        var actions = script.Actions
            .Where((_, index) => !indexesToRemove.Contains(index))
            .ToList();
        return script.WithActions(actions);
    }

    public MacroScript ApplyTimingToAll(MacroScript script, double delaySeconds, int repeatCount)
    {
        ArgumentNullException.ThrowIfNull(script);

        var actions = script.Actions
            .Select(action => ApplyTiming(action, delaySeconds, repeatCount))
            .ToList();
        return script.WithActions(actions);
    }

    public MacroScript ApplyTimingToMany(
        MacroScript script,
        IEnumerable<int> zeroBasedIndexes,
        double delaySeconds,
        int repeatCount)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(zeroBasedIndexes);

        var selectedIndexes = zeroBasedIndexes
            .Where(index => index >= 0 && index < script.Actions.Count)
            .Distinct()
            .ToHashSet();

        if (selectedIndexes.Count == 0)
        {
            return script;
        }

        var actions = script.Actions
            .Select((action, index) => selectedIndexes.Contains(index)
                ? ApplyTiming(action, delaySeconds, repeatCount)
                : action)
            .ToList();
        return script.WithActions(actions);
    }

    /// <summary>
    /// Delay is clamped to at least zero and repeat count to at least one; for example delay -2 and
    /// repeat 0 become 0 and 1.
    /// </summary>
    private static MacroAction ApplyTiming(MacroAction action, double delaySeconds, int repeatCount) =>
        action with
        {
            DelaySeconds = Math.Max(0, delaySeconds),
            RepeatCount = Math.Max(1, repeatCount)
        };

    private static MacroScript Move(MacroScript script, int fromIndex, int toIndex)
    {
        ArgumentNullException.ThrowIfNull(script);

        // Moving the first action up or the last action down gives an out-of-range target, so the
        // script is returned unchanged.
        if (fromIndex < 0 || fromIndex >= script.Actions.Count || toIndex < 0 || toIndex >= script.Actions.Count)
        {
            return script;
        }

        var actions = script.Actions.ToList();
        (actions[fromIndex], actions[toIndex]) = (actions[toIndex], actions[fromIndex]);
        return script.WithActions(actions);
    }

    private static MacroScript MoveMany(
        MacroScript script,
        IEnumerable<int> zeroBasedIndexes,
        bool moveDown)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(zeroBasedIndexes);

        var selectedIndexes = zeroBasedIndexes
            .Where(index => index >= 0 && index < script.Actions.Count)
            .Distinct()
            .Order()
            .ToList();

        // If the selection already touches the edge it moves toward, the whole move is refused, so
        // the selected block never moves only in part.
        if (selectedIndexes.Count == 0 ||
            !moveDown && selectedIndexes[0] == 0 ||
            moveDown && selectedIndexes[^1] == script.Actions.Count - 1)
        {
            return script;
        }

        var actions = script.Actions.ToList();
        // One flag per position marks a selected action; the flags are swapped together with the
        // actions so they keep following them.
        var selected = Enumerable.Range(0, script.Actions.Count).Select(selectedIndexes.Contains).ToList();
        if (moveDown)
        {
            // Scanning from the bottom lets each selected action in a run move down once; for
            // selected {1,2} in [A,B,C,D], C first moves past D, then B moves past D, giving
            // [A,D,B,C].
            for (var index = actions.Count - 2; index >= 0; index--)
            {
                if (selected[index] && !selected[index + 1])
                {
                    (actions[index], actions[index + 1]) = (actions[index + 1], actions[index]);
                    (selected[index], selected[index + 1]) = (selected[index + 1], selected[index]);
                }
            }
        }
        else
        {
            // Mirror of the downward pass: each selected action steps up past an unselected
            // neighbour; for selected {1,3} in [A,B,C,D] the result is [B,A,D,C].
            for (var index = 1; index < actions.Count; index++)
            {
                if (selected[index] && !selected[index - 1])
                {
                    (actions[index - 1], actions[index]) = (actions[index], actions[index - 1]);
                    (selected[index - 1], selected[index]) = (selected[index], selected[index - 1]);
                }
            }
        }

        return script.WithActions(actions);
    }
}
