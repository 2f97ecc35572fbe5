/*
 * Drives MacroScriptPlayer against a recording executor to pin down repeats, speed scaling, lag
 * compensation, Jump and cancellation. Each test reads the executor's Performed list, which holds
 * each action and the delay the player passed, in call order.
 */
using Syravel.Modern.Application.Playback;
using Syravel.Modern.Application.Settings;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Tests.Playback;

public sealed class MacroScriptPlayerTests
{
    private static MacroAction Act(MacroActionType type, double delay = 0, int repeat = 1, string text = "") => new(type, 1, 2, text, delay, repeat);

    private static MacroScript Script(params MacroAction[] actions) => new("s", actions, MacroScript.CurrentSchemaVersion, null);

    /// <summary>
    /// Time moves only when a test advances Now, so the player's compensation sees exactly the lag
    /// the hook adds.
    /// </summary>
    private sealed class FakeClock : IPlaybackClock
    {
        public TimeSpan Now { get; set; }
        public TimeSpan GetElapsedTime() => Now;
    }

    [Fact]
    public async Task Repeats_skip_no_ops_and_divide_delays_by_speed()
    {
        var input = new RecordingInputActionExecutor();
        // With two passes at speed 2, delays 1 and 3 become 0.5 and 1.5. The KeyDown with repeat 0
        // never runs, and the TypeText runs twice per pass, giving six inputs.
        var script = Script(Act(MacroActionType.Click, 1), Act(MacroActionType.KeyDown, 1, repeat: 0), Act(MacroActionType.TypeText, 3, repeat: 2, text: "x"));

        var status = await new MacroScriptPlayer(input).PlayAsync(script, new PlaybackOptions(2, 2m, false), default);

        Assert.Equal(PlaybackCompletionStatus.Completed, status);
        Assert.Equal(
            [MacroActionType.Click, MacroActionType.TypeText, MacroActionType.TypeText, MacroActionType.Click, MacroActionType.TypeText, MacroActionType.TypeText],
            input.Performed.Select(p => p.Action.Type));
        Assert.Equal([0.5, 1.5, 1.5, 0.5, 1.5, 1.5], input.Performed.Select(p => p.Delay));
    }

    [Fact]
    public async Task Compensation_takes_lost_time_off_never_below_zero()
    {
        var clock = new FakeClock();
        // Each input waits its delay and then loses 1.5 s more on the clock.
        Task Lag(MacroAction _, double delay)
        {
            clock.Now += TimeSpan.FromSeconds(delay + 1.5);
            return Task.CompletedTask;
        }

        var input = new RecordingInputActionExecutor(Lag);
        var script = Script(Act(MacroActionType.Click, 1), Act(MacroActionType.Click, 1), Act(MacroActionType.Click, 4));

        await new MacroScriptPlayer(input, clock).PlayAsync(script, new PlaybackOptions(1, 1m, true), default);

        // Trace, with scheduled times of 1, 2 and 6 s: before the second click the clock reads 2.5
        // s, so 2 - 2.5 is clamped to 0. Before the third click the clock reads 4 s, leaving 6 - 4
        // = 2.
        Assert.Equal([1, 0, 2], input.Performed.Select(p => p.Delay));

        var uncompensated = new RecordingInputActionExecutor(Lag);
        // The clock is already advanced, but without compensation the delays pass through
        // unchanged.
        await new MacroScriptPlayer(uncompensated, clock).PlayAsync(script, new PlaybackOptions(1, 1m, false), default);
        Assert.Equal([1, 1, 4], uncompensated.Performed.Select(p => p.Delay));
    }

    [Fact]
    public async Task Jump_goes_back_its_repeat_count_then_falls_through()
    {
        // The TypeText appears three times: once in order, then once for each of the first Jump's
        // two repeats. The Jump whose text is 99, in a five-action script, adds nothing, and no
        // Jump reaches the executor.
        var script = Script(
            Act(MacroActionType.Click),
            Act(MacroActionType.TypeText, text: "a"),
            Act(MacroActionType.Jump, repeat: 2, text: "2"),
            Act(MacroActionType.Jump, repeat: 1, text: "99"),
            Act(MacroActionType.KeyUp, text: "A"));

        var input = new RecordingInputActionExecutor();
        await new MacroScriptPlayer(input).PlayAsync(script, new PlaybackOptions(1, 1m, false), default);

        Assert.Equal(
            [MacroActionType.Click, MacroActionType.TypeText, MacroActionType.TypeText, MacroActionType.TypeText, MacroActionType.KeyUp],
            input.Performed.Select(p => p.Action.Type));
    }

    [Fact]
    public async Task Cancellation_ends_with_cancelled_and_as_a_triggered_player_throws()
    {
        using var cancellation = new CancellationTokenSource();
        var input = new RecordingInputActionExecutor((action, _) =>
        {
            if (action.Type == MacroActionType.KeyDown)
                cancellation.Cancel();
            return Task.CompletedTask;
        });
        var script = Script(Act(MacroActionType.Click), Act(MacroActionType.KeyDown, text: "A"), Act(MacroActionType.KeyUp, text: "A"));
        // RepeatPlaybackCount 0 in settings applies only to the overload without options, which is
        // called last.
        var player = new MacroScriptPlayer(input, settings: new AppSettings(RepeatPlaybackCount: 0));

        // The hook cancels during the KeyDown and the executor throws before recording it, so only
        // the click is recorded; this overload reports Cancelled.
        Assert.Equal(PlaybackCompletionStatus.Cancelled, await player.PlayAsync(script, new PlaybackOptions(0, 1m, false), cancellation.Token));
        Assert.Single(input.Performed);
        // With the token already cancelled, the settings-driven overload throws instead of
        // returning a status.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => player.PlayAsync(script, cancellation.Token));
    }
}
