using System.Diagnostics;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Infrastructure.Windows;

public sealed class ProcessTriggerSource : PollingTriggerSource
{
    private readonly IProcessSnapshot _processSnapshot;

    public ProcessTriggerSource(TimeSpan? pollInterval = null, IProcessSnapshot? processSnapshot = null)
        : base(pollInterval)
    {
        _processSnapshot = processSnapshot ?? new SystemProcessSnapshot();
    }

    protected override Task<Func<CancellationToken, Task<IReadOnlyList<TriggerDefinition>>>?> CreatePollAsync(
        IReadOnlyList<TriggerDefinition> triggers,
        CancellationToken cancellationToken)
    {
        if (!triggers.Any(trigger => trigger.Type is TriggerType.ProcessStarted or TriggerType.ProcessStopped))
        {
            return Task.FromResult<Func<CancellationToken, Task<IReadOnlyList<TriggerDefinition>>>?>(null);
        }

        var tracker = new ProcessTriggerStateTracker(triggers, _processSnapshot);
        return Task.FromResult<Func<CancellationToken, Task<IReadOnlyList<TriggerDefinition>>>?>(
            _ => Task.FromResult(tracker.PollTransitions()));
    }
}

public sealed class SystemProcessSnapshot : IProcessSnapshot
{
    /// <summary>
    /// Matches running processes by the file name without extension, so "notepad",
    /// "notepad.exe" and "C:\Windows\notepad.exe" name the same process.
    /// </summary>
    public bool IsRunning(string processNameOrPath)
    {
        var name = Path.GetFileNameWithoutExtension(processNameOrPath?.Trim());
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var processes = Process.GetProcessesByName(name);
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0;
    }
}
