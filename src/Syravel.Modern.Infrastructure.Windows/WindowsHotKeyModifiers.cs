/*
 * Bit flags that combine with OR, e.g. Control | Shift = 0x0006.
 */
namespace Syravel.Modern.Infrastructure.Windows;

[Flags]
public enum WindowsHotKeyModifiers
{
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Windows = 0x0008
}
