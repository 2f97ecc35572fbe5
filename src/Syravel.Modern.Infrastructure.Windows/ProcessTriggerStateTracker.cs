/*
 * Detects start and stop transitions of the processes behind process-based triggers, by polling.
 * The constructor keeps only ProcessStarted and ProcessStopped triggers and records whether each
 * one's Data process is running now. Each PollTransitions call checks every trigger again,
 * compares the result with that record, returns the triggers whose edge matched and then stores
 * the new state.
 */
namespace Syravel.Modern.Infrastructure.Windows;

using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Domain;

public sealed class ProcessTriggerStateTracker
{
    private readonly IReadOnlyList<TriggerDefinition> _triggers;
    private readonly IProcessSnapshot _processSnapshot;
    private readonly Dictionary<string, bool> _previousStates;

    public ProcessTriggerStateTracker(
        IReadOnlyList<TriggerDefinition> triggers,
        IProcessSnapshot processSnapshot)
    {
        ArgumentNullException.ThrowIfNull(triggers);
        ArgumentNullException.ThrowIfNull(processSnapshot);

        _triggers = triggers.Where(trigger => trigger.Type is TriggerType.ProcessStarted or TriggerType.ProcessStopped).ToList();
        _processSnapshot = processSnapshot;
        // Seeding the record here means a process that is already running fires no ProcessStarted
        // on the first poll. Duplicate trigger names, compared case-insensitively, make
        // ToDictionary throw.
        _previousStates = _triggers.ToDictionary(
            trigger => trigger.Name,
            trigger => _processSnapshot.IsRunning(trigger.Data),
            StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<TriggerDefinition> PollTransitions()
    {
        var triggered = new List<TriggerDefinition>();
        foreach (var trigger in _triggers)
        {
            var isRunning = _processSnapshot.IsRunning(trigger.Data);
            var wasRunning = _previousStates[trigger.Name];
            if (trigger.Type is TriggerType.ProcessStarted && isRunning && !wasRunning)
            {
                triggered.Add(trigger);
            }
            else if (trigger.Type is TriggerType.ProcessStopped && !isRunning && wasRunning)
            {
                triggered.Add(trigger);
            }

            _previousStates[trigger.Name] = isRunning;
        }

        return triggered;
    }
}
