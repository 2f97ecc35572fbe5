/*
 * Combines two scripts into a new one: the imported actions are spliced into the current list at a
 * one-based position, metadata is merged with imported keys winning, and the schema version is the
 * higher of the two. The current script's name is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Editing;

public sealed class MacroScriptMerger
{
    public MacroScript Append(MacroScript current, MacroScript imported) =>
        InsertAt(current, imported, current.Actions.Count + 1);

    public MacroScript InsertAt(MacroScript current, MacroScript imported, int oneBasedPosition)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(imported);

        // Positions are clamped: 0 or 1 insert at the start and anything past Count + 1 appends;
        // position 3 in a five-action script gives index 2.
        var insertIndex = Math.Clamp(oneBasedPosition - 1, 0, current.Actions.Count);
        var actions = current.Actions.Take(insertIndex)
            .Concat(imported.Actions)
            .Concat(current.Actions.Skip(insertIndex));

        var metadata = MergeMetadata(current.Metadata, imported.Metadata);
        // Custom timing survives only when both scripts use it; every other combination falls back
        // to HumanLike.
        var mode = current.PlaybackTimingMode == PlaybackTimingMode.Accurate &&
                   imported.PlaybackTimingMode == PlaybackTimingMode.Accurate
                ? PlaybackTimingMode.Accurate
                : PlaybackTimingMode.Compatible;
        metadata = PlaybackTimingMetadata.WithMode(metadata, mode);
        return new MacroScript(
            current.Name,
            actions,
            Math.Max(current.SchemaVersion, imported.SchemaVersion),
            metadata);
    }

    private static IReadOnlyDictionary<string, string> MergeMetadata(
        IReadOnlyDictionary<string, string> current,
        IReadOnlyDictionary<string, string> imported)
    {
        // Keys compare case-insensitively, so an imported "Key" overwrites a current "key".
        var merged = new Dictionary<string, string>(current, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in imported)
        {
            merged[entry.Key] = entry.Value;
        }

        return merged;
    }
}
