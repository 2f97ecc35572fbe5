/*
 * Wraps another ITriggeredScriptPlayer so that each playback runs inside a 1 millisecond timer
 * resolution scope. The using releases that resolution when the inner PlayAsync finishes, throws
 * or is cancelled.
 */
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Infrastructure.Windows;

public sealed class WindowsTimerResolutionTriggeredScriptPlayer : ITriggeredScriptPlayer
{
    private readonly ITriggeredScriptPlayer _inner;

    public WindowsTimerResolutionTriggeredScriptPlayer(ITriggeredScriptPlayer inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public async Task PlayAsync(MacroScript script, CancellationToken cancellationToken)
    {
        using var timerResolution = WindowsTimerResolutionScope.Begin();
        await _inner.PlayAsync(script, cancellationToken);
    }
}
