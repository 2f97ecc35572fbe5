/*
 * Abstracts how elapsed playback time is read behind a single method.
 */
using System;

namespace Syravel.Modern.Application.Playback;

public interface IPlaybackClock
{
    TimeSpan GetElapsedTime();
}
