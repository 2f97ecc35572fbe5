/*
 * Lists the final playback states: completed or cancelled.
 */
namespace Syravel.Modern.Application.Playback;

public enum PlaybackCompletionStatus
{
    Completed,
    Cancelled,
}
