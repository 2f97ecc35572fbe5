/*
 * Polls how long the user has been idle and fires Idle triggers when that time crosses their
 * thresholds. If there are Idle triggers, StartAsync runs PollAsync on the thread pool under a
 * token linked to the caller's. Each pass asks IdleTriggerStateTracker for newly crossed triggers,
 * awaits the callback for each in turn, then waits the poll interval. The tracker fires a trigger
 * once per idle stretch and re-arms it when idle time drops below the threshold.
 * WindowsIdleTimeProvider derives idle time from the last-input tick count, and DisposeAsync
 * cancels the loop and awaits its end.
 */
using System.Runtime.InteropServices;
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Infrastructure.Windows;

public sealed class WindowsIdleTriggerSource : ITriggerSource
{
    private readonly TimeSpan _pollInterval;
    private readonly IIdleTimeProvider _idleTimeProvider;
    private CancellationTokenSource? _cancellation;
    private Task? _loop;

    public WindowsIdleTriggerSource(TimeSpan? pollInterval = null, IIdleTimeProvider? idleTimeProvider = null)
    {
        // With the one-second default, a trigger fires up to about a second after its threshold is
        // reached.
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(1);
        _idleTimeProvider = idleTimeProvider ?? new WindowsIdleTimeProvider();
    }

    public Task StartAsync(
        IEnumerable<TriggerDefinition> triggers,
        Func<TriggerDefinition, CancellationToken, Task> onTriggered,
        CancellationToken cancellationToken)
    {
        var idleTriggers = triggers.Where(trigger => trigger.Type == TriggerType.Idle).ToList();
        // No loop starts here and _cancellation stays null, so DisposeAsync returns at once.
        if (idleTriggers.Count == 0)
        {
            return Task.CompletedTask;
        }

        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var tracker = new IdleTriggerStateTracker(idleTriggers, _idleTimeProvider);
        // Passing CancellationToken.None means the loop always starts and stops only through the
        // linked token, either from the caller or from DisposeAsync.
        _loop = Task.Run(() => PollAsync(tracker, onTriggered, _cancellation.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (_cancellation is null)
        {
            return;
        }

        await _cancellation.CancelAsync();
        if (_loop is not null)
        {
            try
            {
                // Cancelling the pending Task.Delay throws TaskCanceledException, an
                // OperationCanceledException, which is swallowed here.
                await _loop;
            }
            catch (OperationCanceledException)
            {
            }
        }

        _cancellation.Dispose();
    }

    private async Task PollAsync(
        IdleTriggerStateTracker tracker,
        Func<TriggerDefinition, CancellationToken, Task> onTriggered,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            foreach (var trigger in tracker.PollTransitions())
            {
                try
                {
                    // Callbacks run one after another, so a slow callback delays the next one and
                    // the next poll.
                    await onTriggered(trigger, cancellationToken);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // A failing callback is logged and the loop goes on. After cancellation the
                    // filter lets the exception escape and end the loop.
                    System.Diagnostics.Trace.TraceError($"Trigger '{trigger.Name}' callback failed: {ex}");
                }
            }

            // The delay starts after the callbacks finish, so the time between polls is the
            // interval plus the callback time.
            await Task.Delay(_pollInterval, cancellationToken);
        }
    }
}

public sealed class WindowsIdleTimeProvider : IIdleTimeProvider
{
    public TimeSpan GetIdleTime()
    {
        // GetLastInputInfo requires Size to hold the struct size before the call.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info))
        {
            // A failed call reports zero idle time. With a positive threshold, no trigger fires
            // and any active trigger re-arms.
            return TimeSpan.Zero;
        }

        // Time is a 32-bit tick count, so the current tick is truncated and subtracted unchecked
        // to survive wraparound: now 100 and last input 4294967196 give 200 ms.
        var elapsedMilliseconds = unchecked((uint)Environment.TickCount64 - info.Time);
        return TimeSpan.FromMilliseconds(elapsedMilliseconds);
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo inputInfo);

    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }
}

public sealed class IdleTriggerStateTracker
{
    private readonly IReadOnlyList<TriggerDefinition> _triggers;
    private readonly IIdleTimeProvider _idleTimeProvider;
    /// <summary>
    /// Holds the names of triggers already fired in the current idle stretch. Matching ignores
    /// case, so names differing only in case share one entry.
    /// </summary>
    private readonly HashSet<string> _activeTriggers = new(StringComparer.OrdinalIgnoreCase);

    public IdleTriggerStateTracker(IReadOnlyList<TriggerDefinition> triggers, IIdleTimeProvider idleTimeProvider)
    {
        ArgumentNullException.ThrowIfNull(triggers);
        ArgumentNullException.ThrowIfNull(idleTimeProvider);
        // The list is filtered again, so callers may pass mixed trigger types.
        _triggers = triggers.Where(trigger => trigger.Type == TriggerType.Idle).ToList();
        _idleTimeProvider = idleTimeProvider;
    }

    public IReadOnlyList<TriggerDefinition> PollTransitions()
    {
        var fired = new List<TriggerDefinition>();
        var idleTime = _idleTimeProvider.GetIdleTime();
        foreach (var trigger in _triggers)
        {
            // Data is seconds parsed with the current culture, so "300" means five minutes. Text
            // that does not parse leaves the trigger unable to fire.
            if (!double.TryParse(trigger.Data, out var seconds))
            {
                continue;
            }

            var timeout = TimeSpan.FromSeconds(seconds);
            // With a 300 s threshold, idle 301 s adds the name and fires; at 302 s Add returns
            // false, so nothing fires. Input resets idle to 0 and removes the name, so reaching
            // 300 s again fires once more.
            if (idleTime >= timeout)
            {
                if (_activeTriggers.Add(trigger.Name))
                {
                    fired.Add(trigger);
                }
            }
            else
            {
                _activeTriggers.Remove(trigger.Name);
            }
        }

        return fired;
    }
}
