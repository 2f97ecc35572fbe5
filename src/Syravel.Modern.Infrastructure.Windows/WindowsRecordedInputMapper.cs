/*
 * Turns low-level mouse hook messages into recorded macro events. Button and wheel messages map to
 * fixed action types. Moves are kept only when recordMouseMoves is set, and any other message
 * yields null. Wheel events also carry their signed delta as text in Data, while every other event
 * gets an empty string.
 */
using Syravel.Modern.Application.Recording;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Infrastructure.Windows;

public static class WindowsRecordedInputMapper
{
    public const int WmMouseMove = 0x0200;
    public const int WmLButtonDown = 0x0201;
    public const int WmLButtonUp = 0x0202;
    public const int WmRButtonDown = 0x0204;
    public const int WmRButtonUp = 0x0205;
    public const int WmMButtonDown = 0x0207;
    public const int WmMButtonUp = 0x0208;
    public const int WmMouseWheel = 0x020A;

    public static RecordedInputEvent? MapMouseMessage(
        int message,
        int x,
        int y,
        uint mouseData,
        bool recordMouseMoves,
        DateTimeOffset timestamp)
    {
        // The wheel direction comes from the sign of the delta, so a zero delta is recorded as
        // MouseWheelDown.
        MacroActionType? actionType = message switch
        {
            WmMouseMove when recordMouseMoves => MacroActionType.MouseMove,
            WmLButtonDown => MacroActionType.MouseDown,
            WmLButtonUp => MacroActionType.MouseUp,
            WmRButtonDown => MacroActionType.MouseRightDown,
            WmRButtonUp => MacroActionType.MouseRightUp,
            WmMButtonDown => MacroActionType.MouseMiddleDown,
            WmMButtonUp => MacroActionType.MouseMiddleUp,
            WmMouseWheel => GetWheelDelta(mouseData) > 0 ? MacroActionType.MouseWheelUp : MacroActionType.MouseWheelDown,
            _ => null
        };

        if (actionType is null)
        {
            return null;
        }

        var data = actionType is MacroActionType.MouseWheelUp or MacroActionType.MouseWheelDown
            ? GetWheelDelta(mouseData).ToString()
            : string.Empty;
        return new RecordedInputEvent(actionType.Value, x, y, data, timestamp);
    }

    private static short GetWheelDelta(uint mouseData)
    {
        // The delta sits in the high 16 bits of mouseData and is read as signed. For example,
        // 0x00780000 gives 120, which is up, and 0xFF880000 gives 0xFF88, which as a short is
        // -120, which is down.
        return unchecked((short)((mouseData >> 16) & 0xFFFF));
    }
}
