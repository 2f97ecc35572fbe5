/*
 * Checks the Windows input pieces without real devices. It covers mapping recorded mouse messages,
 * the agent executor turning agent actions into input steps on a recording executor, mapping
 * screenshot points to desktop points, and the idle trigger tracker and source on a fake idle
 * clock.
 */
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain;
using Syravel.Modern.Domain.Workflows;
using Syravel.Modern.Infrastructure.Windows;

namespace Syravel.Modern.Tests.Input;

public sealed class DesktopInputTests
{
    /// <summary>
    /// Every agent action here targets point 10,20 with a zero wait and reason r.
    /// </summary>
    private static DesktopAgentAction Agent(DesktopAgentActionKind kind, string text = "", int scroll = 0) => new(kind, 10, 20, scroll, text, 0, "r");

    [Fact]
    public void Recorded_mouse_messages_map_to_actions_with_wheel_deltas()
    {
        var at = DateTimeOffset.UnixEpoch;
        // The wheel delta is the signed high word of the mouse data, so this value gives -120 and
        // a wheel down, while 120 shifted up gives a wheel up.
        Assert.Equal(new Application.Recording.RecordedInputEvent(MacroActionType.MouseWheelDown, 5, 6, "-120", at),
            WindowsRecordedInputMapper.MapMouseMessage(WindowsRecordedInputMapper.WmMouseWheel, 5, 6, 0xFF880000, false, at));
        Assert.Equal(MacroActionType.MouseWheelUp, WindowsRecordedInputMapper.MapMouseMessage(WindowsRecordedInputMapper.WmMouseWheel, 0, 0, 120u << 16, false, at)!.Type);
        Assert.Equal(MacroActionType.MouseDown, WindowsRecordedInputMapper.MapMouseMessage(WindowsRecordedInputMapper.WmLButtonDown, 0, 0, 0, false, at)!.Type);
        Assert.Equal("", WindowsRecordedInputMapper.MapMouseMessage(WindowsRecordedInputMapper.WmMButtonUp, 0, 0, 0, false, at)!.Data);
        Assert.Null(WindowsRecordedInputMapper.MapMouseMessage(WindowsRecordedInputMapper.WmMouseMove, 0, 0, 0, recordMouseMoves: false, at));
        Assert.Equal(MacroActionType.MouseMove, WindowsRecordedInputMapper.MapMouseMessage(WindowsRecordedInputMapper.WmMouseMove, 0, 0, 0, true, at)!.Type);
        Assert.Null(WindowsRecordedInputMapper.MapMouseMessage(0x0100, 0, 0, 0, true, at));
    }

    [Fact]
    public async Task Agent_actions_become_native_input_steps()
    {
        var input = new RecordingInputActionExecutor();
        var executor = new InputDesktopAgentActionExecutor(input);

        await executor.ExecuteAsync(Agent(DesktopAgentActionKind.DoubleClick), default);
        await executor.ExecuteAsync(Agent(DesktopAgentActionKind.Scroll, scroll: -240), default);
        await executor.ExecuteAsync(Agent(DesktopAgentActionKind.TypeText, "hi"), default);
        await executor.ExecuteAsync(Agent(DesktopAgentActionKind.KeyPress, "Ctrl++S"), default);

        // Scroll moves the pointer before the wheel step, and typing and key presses click the
        // point first. Keys go down in order and up in reverse, at 0,0, and the empty part in
        // Ctrl++S is passed over.
        Assert.Equal(
            ["DoubleClick 10,20 ", "MouseMove 10,20 ", "MouseWheelDown 10,20 -240", "Click 10,20 ", "TypeText 10,20 hi", "Click 10,20 ",
             "KeyDown 0,0 Ctrl", "KeyDown 0,0 S", "KeyUp 0,0 S", "KeyUp 0,0 Ctrl"],
            input.Performed.Select(p => $"{p.Action.Type} {p.Action.X},{p.Action.Y} {p.Action.Text}"));
        // Every step carries a 0.0001 delay.
        Assert.All(input.Performed, p => Assert.Equal(0.0001, p.Delay));
        // Ctrl+- and a Complete action are refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => executor.ExecuteAsync(Agent(DesktopAgentActionKind.KeyPress, "Ctrl+-"), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => executor.ExecuteAsync(Agent(DesktopAgentActionKind.Complete), default));
    }

    [Fact]
    public async Task Agent_key_releases_follow_a_failed_press_and_observations_map_image_points_to_the_desktop()
    {
        var input = new RecordingInputActionExecutor((action, _) =>
            action is { Type: MacroActionType.KeyDown, Text: "Shift" } ? throw new InvalidOperationException("stuck") : Task.CompletedTask);
        // Pressing Shift fails, and the recorded steps show the Ctrl already held is released
        // before the error comes out.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new InputDesktopAgentActionExecutor(input).ExecuteAsync(Agent(DesktopAgentActionKind.KeyPress, "Ctrl+Shift+S"), default));
        Assert.Equal(["Click", "KeyDown Ctrl", "KeyUp Ctrl"], input.Performed.Select(p => $"{p.Action.Type} {p.Action.Text}".Trim()));

        // A 1280 by 720 image of a 2560 by 1440 desktop whose left edge is at -1920. The expected
        // points fit scaling by (2560-1)/(1280-1) and (1440-1)/(720-1) with rounding, so the
        // image's last pixel lands on the desktop's last pixel. For example, x 640 gives 1280.5,
        // rounded to 1281, and -1920 + 1281 = -639.
        var observation = new DesktopAgentObservation([], -1920, 0, 2560, 1440, 1280, 720);
        Assert.Equal((-1920, 0), observation.MapPointToDesktop(0, 0));
        Assert.Equal((639, 1439), observation.MapPointToDesktop(1279, 719));
        Assert.Equal((-639, 721), observation.MapPointToDesktop(640, 360));
        // X 1280 lies outside the image and is refused.
        Assert.Throws<InvalidOperationException>(() => observation.MapPointToDesktop(1280, 0));
        var wait = Agent(DesktopAgentActionKind.Wait);
        // A Wait has no point, so it comes back as the same instance, while a Click at 10,20 maps
        // to -1900,40.
        Assert.Same(wait, observation.MapToDesktop(wait));
        Assert.Equal((-1900, 40), (observation.MapToDesktop(Agent(DesktopAgentActionKind.Click)).X, observation.MapToDesktop(Agent(DesktopAgentActionKind.Click)).Y));
    }

    [Fact]
    public void Idle_tracker_fires_once_per_idle_period()
    {
        var idle = new FakeIdle();
        var trigger = new TriggerDefinition("idle", TriggerType.Idle, "30", null);
        // Only the idle trigger with a numeric threshold can fire; the unparseable one and the
        // hotkey one never appear.
        var tracker = new IdleTriggerStateTracker([trigger, new TriggerDefinition("bad", TriggerType.Idle, "soon", null), new TriggerDefinition("h", TriggerType.HotKey, "1", null)], idle);

        idle.Time = TimeSpan.FromSeconds(29);
        Assert.Empty(tracker.PollTransitions());
        idle.Time = TimeSpan.FromSeconds(30);
        // Reaching the 30 second threshold fires once. Staying idle does not fire again until idle
        // time drops below the threshold and climbs back.
        Assert.Equal([trigger], tracker.PollTransitions());
        idle.Time = TimeSpan.FromSeconds(90);
        Assert.Empty(tracker.PollTransitions());
        idle.Time = TimeSpan.FromSeconds(1);
        Assert.Empty(tracker.PollTransitions());
        idle.Time = TimeSpan.FromSeconds(31);
        Assert.Equal([trigger], tracker.PollTransitions());
    }

    [Fact]
    public async Task Idle_source_keeps_polling_after_a_callback_throws()
    {
        var fired = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Polls every 10 ms with the fake clock at one minute idle, so both triggers are past
        // their threshold.
        var source = new WindowsIdleTriggerSource(TimeSpan.FromMilliseconds(10), new FakeIdle { Time = TimeSpan.FromMinutes(1) });
        await source.StartAsync([new TriggerDefinition("a", TriggerType.Idle, "30", null), new TriggerDefinition("b", TriggerType.Idle, "30", null)],
            (trigger, _) => { fired.Enqueue(trigger.Name); return trigger.Name == "a" ? throw new InvalidOperationException("a") : Task.CompletedTask; }, default);
        // Waits up to about five seconds for two callbacks. A list holding exactly a and b shows
        // the throw from a neither stopped b nor made a fire again.
        for (var waited = 0; fired.Count < 2 && waited < 5_000; waited += 10)
            await Task.Delay(10);
        await source.DisposeAsync();
        Assert.Equal(["a", "b"], fired);
    }

    private sealed class FakeIdle : IIdleTimeProvider
    {
        public TimeSpan Time { get; set; }
        public TimeSpan GetIdleTime() => Time;
    }
}
