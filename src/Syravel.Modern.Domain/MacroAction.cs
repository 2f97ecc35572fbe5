namespace Syravel.Modern.Domain;

/// <summary>
/// One recorded or edited macro step. X and Y are screen coordinates, Text carries the action's
/// argument (keys, text, command, wheel delta, ...), and RepeatCount 0 or less marks a legacy no-op.
/// </summary>
public sealed record MacroAction(MacroActionType Type, int X, int Y, string Text, double DelaySeconds, int RepeatCount)
{
    /// <summary>Returns a copy with null text as empty and an unusable delay as zero.</summary>
    public MacroAction Normalize() => this with
    {
        Text = Text ?? string.Empty,
        DelaySeconds = double.IsFinite(DelaySeconds) && DelaySeconds >= 0 ? DelaySeconds : 0,
    };
}
