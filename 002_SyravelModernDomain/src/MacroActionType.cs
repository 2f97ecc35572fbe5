namespace Syravel.Modern.Domain;

public enum MacroActionType {
    MouseMove = 0,
    MouseDown = 1,
    MouseUp = 2,
    MouseMiddleDown = 3,
    MouseMiddleUp = 4,
    MouseRightDown = 5,
    MouseRightUp = 6,
    MouseWheelUp = 7,
    MouseWheelDown = 8,
    Click = 9,
    DoubleClick = 10,
    RightClick = 11,
    MouseMiddleClick = 12,
    SendText = 13,
    KeyDown = 14,
    KeyUp = 15,
    Command = 16,
    Wait = 17,
    SetClipboardText = 18,
    TypeText = 19,
}
