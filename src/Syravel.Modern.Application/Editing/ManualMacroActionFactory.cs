/*
 * Builds a single action from manually entered fields, rejecting blank text for the action types
 * that need it, and returns the normalized action.
 */
using System;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Editing;

public static class ManualMacroActionFactory
{
    public static MacroAction Create(
        MacroActionType type,
        int x,
        int y,
        string? text,
        double delaySeconds,
        int repeatCount)
    {
        // Null text becomes empty, so types that need no text still get a non-null value.
        var normalizedText = text ?? string.Empty;
        if (RequiresText(type) && string.IsNullOrWhiteSpace(normalizedText))
        {
            throw new ArgumentException($"{type} actions require text.", nameof(text));
        }

        return new MacroAction(type, x, y, normalizedText, delaySeconds, repeatCount).Normalize();
    }

    /// <summary>
    /// Whitespace-only text counts as missing for these types.
    /// </summary>
    private static bool RequiresText(MacroActionType type) => type switch
    {
        MacroActionType.MouseWheelUp or
        MacroActionType.MouseWheelDown or
        MacroActionType.TypeText or
        MacroActionType.Wait or
        MacroActionType.SetClipboardText => true,
        _ => false
    };
}
