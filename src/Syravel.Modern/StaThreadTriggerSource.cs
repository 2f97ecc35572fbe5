#if WINDOWS
/*
 * Runs a trigger source that is a window (the hotkey source) on a dedicated STA thread with a
 * WinForms message loop, because its window messages arrive only through a loop on the thread that
 * created its handle. Starting and disposing the inner source both happen on that thread.
 */
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Domain;

namespace Syravel.Modern;

public sealed class StaThreadTriggerSource(Func<ITriggerSource> createSource) : ITriggerSource
{
    private System.Windows.Forms.WindowsFormsSynchronizationContext? _context;
    private Thread? _thread;
    private ITriggerSource? _source;

    public Task StartAsync(
        IEnumerable<TriggerDefinition> triggers,
        Func<TriggerDefinition, CancellationToken, Task> onTriggered,
        CancellationToken cancellationToken)
    {
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _thread = new Thread(() =>
        {
            try
            {
                _context = new System.Windows.Forms.WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(_context);
                _source = createSource();
                _source.StartAsync(triggers, onTriggered, cancellationToken).GetAwaiter().GetResult();
                started.SetResult();
            }
            catch (Exception exception)
            {
                started.SetException(exception);
                return;
            }

            System.Windows.Forms.Application.Run();
        })
        {
            IsBackground = true,
            Name = "Syravel hotkeys"
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        return started.Task;
    }

    public async ValueTask DisposeAsync()
    {
        if (_context is null || _source is null)
        {
            return;
        }

        var disposed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _context.Post(async _ =>
        {
            try
            {
                await _source.DisposeAsync();
                disposed.SetResult();
            }
            catch (Exception exception)
            {
                disposed.SetException(exception);
            }
            finally
            {
                System.Windows.Forms.Application.ExitThread();
            }
        }, null);
        await disposed.Task;
    }
}
#endif
