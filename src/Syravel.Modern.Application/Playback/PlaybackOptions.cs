/*
 * How a script is played: how many times (0 or less: until cancelled), the speed multiplier that
 * divides every delay, and whether lost time is taken off later delays.
 */
namespace Syravel.Modern.Application.Playback;

public sealed record PlaybackOptions(int RepeatCount, decimal SpeedMultiplier, bool CompensateTiming);
