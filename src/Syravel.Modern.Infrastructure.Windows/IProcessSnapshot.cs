/*
 * Declares a yes-or-no check keyed by a process name or path.
 */
namespace Syravel.Modern.Infrastructure.Windows;

public interface IProcessSnapshot
{
    bool IsRunning(string processNameOrPath);
}
