/*
 * Carries the trigger whose playback failed together with the exception that was raised. The
 * constructor rejects null for either argument, so handlers can read both without checks.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public sealed class TriggerPlaybackFailedEventArgs : EventArgs
{
    public TriggerPlaybackFailedEventArgs(TriggerDefinition trigger, Exception exception)
    {
        Trigger = trigger ?? throw new ArgumentNullException(nameof(trigger));
        Exception = exception ?? throw new ArgumentNullException(nameof(exception));
    }

    public TriggerDefinition Trigger { get; }

    public Exception Exception { get; }
}
