/*
 * Abstracts waiting for a given delay, with support for cancellation.
 */
using System;

namespace Syravel.Modern.Application.Playback;

public interface IDelayProvider
{
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
