/*
 * Tests the polling trigger sources, using fakes for the process list and the clipboard and one
 * real child process. ProcessTriggerStateTracker is driven by hand through PollTransitions, so
 * each call is one observed poll. ProcessTriggerSource and ClipboardTriggerSource run on their own
 * timers and report through a callback. That callback appends trigger names to a locked list,
 * which the tests poll with short delays.
 */
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Domain;
using Syravel.Modern.Infrastructure.Windows;

namespace Syravel.Modern.Tests.Triggers;

public sealed class PollingTriggerSourceTests
{
    /// <summary>
    /// Stands in for the running-process list, with names compared ignoring case.
    /// </summary>
    private sealed class FakeProcesses : IProcessSnapshot
    {
        public HashSet<string> Running { get; } = new(StringComparer.OrdinalIgnoreCase);
        public bool IsRunning(string processNameOrPath) => Running.Contains(processNameOrPath);
    }

    private sealed class FakeClipboard : IClipboardTextReader
    {
        public string Text { get; set; } = "";
        public Task<string> GetTextAsync(CancellationToken cancellationToken) => Task.FromResult(Text);
    }

    [Fact]
    public void Process_tracker_fires_on_start_and_stop_transitions_only()
    {
        var processes = new FakeProcesses();
        processes.Running.Add("editor");
        var started = new TriggerDefinition("started", TriggerType.ProcessStarted, "tool", null);
        var stopped = new TriggerDefinition("stopped", TriggerType.ProcessStopped, "editor", null);
        // The idle trigger is passed in with the process triggers, and no poll below fires it.
        var tracker = new ProcessTriggerStateTracker([started, stopped, new TriggerDefinition("idle", TriggerType.Idle, "5", null)], processes);

        // The first poll only records the current state, so an editor that is already running
        // counts as neither a start nor a stop.
        Assert.Empty(tracker.PollTransitions());
        processes.Running.Add("tool");
        processes.Running.Remove("editor");
        // Tool appearing and editor disappearing fire both triggers in definition order, and an
        // unchanged second poll fires nothing.
        Assert.Equal([started, stopped], tracker.PollTransitions());
        Assert.Empty(tracker.PollTransitions());
        // The reverse moves, tool stopping and editor starting, match neither trigger's type, so
        // nothing fires.
        processes.Running.Remove("tool");
        processes.Running.Add("editor");
        Assert.Empty(tracker.PollTransitions());
    }

    [Fact]
    public async Task Process_source_watches_real_processes_by_file_name()
    {
        var fired = new List<string>();
        var folder = Directory.CreateTempSubdirectory();
        // A uniquely named copy of the system sleep program gives a process that no other running
        // program can match.
        var copy = Path.Combine(folder.FullName, "sv" + Guid.NewGuid().ToString("N")[..10]);
        File.Copy("/bin/sleep", copy);
        var trigger = new TriggerDefinition("sleep stopped", TriggerType.ProcessStopped, copy, null);
        // The child exits after about one second, and the source, polling every 50 ms, is expected
        // to report that stop.
        using var sleep = System.Diagnostics.Process.Start(copy, "1");
        await using var source = new ProcessTriggerSource(TimeSpan.FromMilliseconds(50));
        await source.StartAsync([trigger], (t, _) => { lock (fired) fired.Add(t.Name); return Task.CompletedTask; }, default);

        await sleep.WaitForExitAsync();
        // Waits up to about five seconds without failing here, so the assertion below shows
        // whatever fired.
        for (var waited = 0; fired.Count == 0 && waited < 5000; waited += 50)
            await Task.Delay(50);

        folder.Delete(true);
        // Exactly one entry means the stop fired once, not on every poll after the exit.
        Assert.Equal(["sleep stopped"], fired);
    }

    [Fact]
    public async Task Clipboard_source_fires_once_per_change_to_a_matching_text()
    {
        var clipboard = new FakeClipboard { Text = "order 1" };
        var fired = new List<string>();
        var order = new TriggerDefinition("order", TriggerType.ClipboardText, "ORDER", null);
        var invoice = new TriggerDefinition("invoice", TriggerType.ClipboardText, "invoice", null);
        // The clipboard is polled every 20 ms, and "order 1" is already present when the source
        // starts.
        await using var source = new ClipboardTriggerSource(clipboard, TimeSpan.FromMilliseconds(20));
        await source.StartAsync([order, invoice], (t, _) => { lock (fired) fired.Add(t.Name); return Task.CompletedTask; }, default);

        async Task Copy(string text, int firedAfter)
        {
            clipboard.Text = text;
            // Each change waits at least 150 ms so extra firings would show, and also until the
            // expected total is reached, failing after about 5 seconds.
            for (var waited = 0; waited < 150 || fired.Count < firedAfter; waited += 10)
            {
                Assert.True(waited < 5000, "The clipboard change was not seen.");
                await Task.Delay(10);
            }
        }

        // The pause lets the source take the starting text as its baseline, and the final list
        // shows that "order 1" itself never fires.
        await Task.Delay(100);
        // One change matches both triggers, with "ORDER" matched regardless of case, and fires
        // each once.
        await Copy("Order 2 and invoice", 2);
        // Non-matching text fires nothing, so "order 3" then counts as a new change and fires
        // order again.
        await Copy("nothing here", 2);
        await Copy("order 3", 3);

        Assert.Equal(["order", "invoice", "order"], fired);
    }
}
