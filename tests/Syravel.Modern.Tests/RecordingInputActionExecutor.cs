/*
 * Stands in for real input so tests can read back the order of actions and the delay each one was
 * given.
 */
using Syravel.Modern.Application.Playback;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Tests;

/// <summary>Records every performed input with its effective delay; an optional hook runs first.</summary>
internal sealed class RecordingInputActionExecutor(Func<MacroAction, double, Task>? before = null) : IInputActionExecutor
{
    public List<(MacroAction Action, double Delay)> Performed { get; } = [];

    public async Task ExecuteAsync(MacroAction action, double effectiveDelaySeconds, CancellationToken cancellationToken)
    {
        if (before is not null)
            await before(action, effectiveDelaySeconds);
        // Checked after the hook, so a hook that cancels keeps its own action out of Performed.
        cancellationToken.ThrowIfCancellationRequested();
        lock (Performed)
            Performed.Add((action, effectiveDelaySeconds));
    }
}
