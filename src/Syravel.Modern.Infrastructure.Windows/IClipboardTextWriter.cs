/*
 * Declares one operation that takes a string and places it as clipboard text.
 */
namespace Syravel.Modern.Infrastructure.Windows;

public interface IClipboardTextWriter
{
    void SetText(string text);
}
