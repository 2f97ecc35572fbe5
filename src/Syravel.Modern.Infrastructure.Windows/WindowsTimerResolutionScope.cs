/*
 * Raises the system timer resolution to 1 millisecond through winmm timeBeginPeriod for as long as
 * the scope lives. Begin makes the request, and Dispose makes the matching timeEndPeriod call with
 * the same period once. The _disposed flag turns any later Dispose call into a no-op.
 */
using System.Runtime.InteropServices;

namespace Syravel.Modern.Infrastructure.Windows;

public sealed class WindowsTimerResolutionScope : IDisposable
{
    private const uint PeriodMilliseconds = 1;
    private bool _disposed;

    private WindowsTimerResolutionScope()
    {
        TimeBeginPeriod(PeriodMilliseconds);
    }

    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod", SetLastError = true)]
    private static extern uint TimeBeginPeriod(uint periodMilliseconds);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod", SetLastError = true)]
    private static extern uint TimeEndPeriod(uint periodMilliseconds);

    public static WindowsTimerResolutionScope Begin()
    {
        return new WindowsTimerResolutionScope();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        TimeEndPeriod(PeriodMilliseconds);
        _disposed = true;
    }
}
