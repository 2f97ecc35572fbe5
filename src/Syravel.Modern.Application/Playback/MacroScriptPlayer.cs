/*
 * Plays a macro script through an IInputActionExecutor. The script runs RepeatCount times (0 or
 * less: until cancelled); each action with a RepeatCount of 0 or less is a legacy no-op and is
 * skipped, and any other action is performed RepeatCount times. The effective delay is the
 * action's delay divided by the speed multiplier; with compensation the time already lost against
 * the planned schedule is taken off, never below zero. A Jump continues at the 1-based action
 * number in its text, RepeatCount times per pass, then falls through. As a triggered player it
 * takes its options from the settings and surfaces cancellation as OperationCanceledException.
 */
using System.Globalization;
using Syravel.Modern.Application.Settings;
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Playback;

public sealed class MacroScriptPlayer : ITriggeredScriptPlayer
{
    private readonly IInputActionExecutor _executor;
    private readonly IPlaybackClock _clock;
    private readonly AppSettings _settings;

    public MacroScriptPlayer(IInputActionExecutor executor, IPlaybackClock? clock = null, AppSettings? settings = null)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _clock = clock ?? new StopwatchPlaybackClock();
        _settings = settings ?? new AppSettings();
    }

    public async Task PlayAsync(MacroScript script, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(script);
        if (await PlayAsync(script, _settings.ToPlaybackOptions(script.PlaybackTimingMode), cancellationToken)
            == PlaybackCompletionStatus.Cancelled)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }

    public async Task<PlaybackCompletionStatus> PlayAsync(
        MacroScript script,
        PlaybackOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(options);
        var speed = options.SpeedMultiplier > 0 ? (double)options.SpeedMultiplier : 1;
        var schedule = new PlaybackSchedule(_clock, options.CompensateTiming);
        try
        {
            for (var pass = 0; options.RepeatCount <= 0 || pass < options.RepeatCount; pass++)
            {
                var jumpsTaken = new Dictionary<int, int>();
                for (var index = 0; index < script.Actions.Count; index++)
                {
                    var action = script.Actions[index].Normalize();
                    if (action.RepeatCount <= 0)
                        continue;

                    if (action.Type == MacroActionType.Jump)
                    {
                        jumpsTaken.TryGetValue(index, out var taken);
                        if (taken < action.RepeatCount && TryGetJumpTarget(action, script.Actions.Count, out var target))
                        {
                            jumpsTaken[index] = taken + 1;
                            // The loop's increment moves on to the target's 0-based index.
                            index = target - 2;
                        }

                        continue;
                    }

                    for (var repeat = 0; repeat < action.RepeatCount; repeat++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await _executor.ExecuteAsync(action, schedule.NextDelaySeconds(action.DelaySeconds / speed), cancellationToken);
                    }
                }
            }

            return PlaybackCompletionStatus.Completed;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return PlaybackCompletionStatus.Cancelled;
        }
    }

    private static bool TryGetJumpTarget(MacroAction jump, int actionCount, out int target) =>
        int.TryParse(jump.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out target)
        && target >= 1
        && target <= actionCount;
}

/// <summary>
/// The planned schedule of one play: each delay moves it on, and with compensation the time the
/// clock is already behind it is taken off the next delay, never below zero.
/// </summary>
internal sealed class PlaybackSchedule(IPlaybackClock clock, bool compensate)
{
    private readonly TimeSpan _start = clock.GetElapsedTime();
    private TimeSpan _planned;

    public double NextDelaySeconds(double delaySeconds)
    {
        var delay = TimeSpan.FromSeconds(delaySeconds);
        var lost = clock.GetElapsedTime() - _start - _planned;
        _planned += delay;
        return compensate && lost > TimeSpan.Zero ? Math.Max(0, (delay - lost).TotalSeconds) : delay.TotalSeconds;
    }
}

/// <summary>Waits with Task.Delay.</summary>
public sealed class TaskDelayProvider : IDelayProvider
{
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        delay > TimeSpan.Zero ? Task.Delay(delay, cancellationToken) : Task.CompletedTask;
}

/// <summary>Reads elapsed time from a stopwatch started when the clock is created.</summary>
public sealed class StopwatchPlaybackClock : IPlaybackClock
{
    private readonly System.Diagnostics.Stopwatch _stopwatch = System.Diagnostics.Stopwatch.StartNew();

    public TimeSpan GetElapsedTime() => _stopwatch.Elapsed;
}
