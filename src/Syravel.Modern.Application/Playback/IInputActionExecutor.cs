/*
 * Performs one macro action, given the effective delay in seconds that applies to it.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Playback;

public interface IInputActionExecutor
{
    Task ExecuteAsync(
        MacroAction action,
        double effectiveDelaySeconds,
        CancellationToken cancellationToken
    );
}
