/*
 * Declares SendWait, which takes a string of keys and returns nothing.
 */
namespace Syravel.Modern.Infrastructure.Windows;

public interface IKeyboardTextSender
{
    void SendWait(string keys);
}
