namespace Syravel.Modern.Domain;

public sealed record MacroActionDescriptor(
    MacroActionType Type,
    string DisplayName,
    MacroActionRiskLevel RiskLevel,
    bool RequiresApprovalWhenAiGenerated,
    bool SupportsLegacyExport);

/// <summary>
/// Display names, risk levels and format support of every macro action type.
/// </summary>
public static class MacroActionCatalog
{
    private static readonly IReadOnlyDictionary<MacroActionType, string> DisplayNames = new Dictionary<MacroActionType, string>
    {
        [MacroActionType.MouseMove] = "Move mouse",
        [MacroActionType.MouseDown] = "Left button down",
        [MacroActionType.MouseUp] = "Left button up",
        [MacroActionType.MouseMiddleDown] = "Middle button down",
        [MacroActionType.MouseMiddleUp] = "Middle button up",
        [MacroActionType.MouseRightDown] = "Right button down",
        [MacroActionType.MouseRightUp] = "Right button up",
        [MacroActionType.MouseWheelUp] = "Scroll up",
        [MacroActionType.MouseWheelDown] = "Scroll down",
        [MacroActionType.Click] = "Click",
        [MacroActionType.DoubleClick] = "Double click",
        [MacroActionType.RightClick] = "Right click",
        [MacroActionType.MouseMiddleClick] = "Middle click",
        [MacroActionType.SendText] = "Send keys",
        [MacroActionType.KeyDown] = "Key down",
        [MacroActionType.KeyUp] = "Key up",
        [MacroActionType.Command] = "Command",
        [MacroActionType.Wait] = "Wait",
        [MacroActionType.SetClipboardText] = "Set clipboard text",
        [MacroActionType.TypeText] = "Type text",
        [MacroActionType.FocusWindow] = "Focus window",
        [MacroActionType.FocusNextWindow] = "Focus next window",
        [MacroActionType.FocusPreviousWindow] = "Focus previous window",
        [MacroActionType.WaitForPixelColor] = "Wait for pixel color",
        [MacroActionType.WaitForImage] = "Wait for image",
        [MacroActionType.Jump] = "Jump",
    };

    public static MacroActionDescriptor Get(MacroActionType type)
    {
        if (!DisplayNames.TryGetValue(type, out var displayName))
            throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown macro action type.");

        var risk = type switch
        {
            MacroActionType.Command => MacroActionRiskLevel.Risky,
            MacroActionType.SendText or MacroActionType.TypeText or MacroActionType.SetClipboardText => MacroActionRiskLevel.Medium,
            _ => MacroActionRiskLevel.Low,
        };
        return new MacroActionDescriptor(type, displayName, risk, risk == MacroActionRiskLevel.Risky, type <= MacroActionType.TypeText);
    }
}
