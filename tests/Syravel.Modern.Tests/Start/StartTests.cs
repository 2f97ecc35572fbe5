/*
 * Runs the whole app end to end under a temporary root, with a recording input executor in place
 * of real input and string readers and writers in place of the console. The Data and Legacy
 * folders derive from that root. Each test then reads what the app left there: runs.json for run
 * logs, settings.json for remembered paths and the notice version, and triggers.json for trigger
 * definitions. The tests cover command-line playback and its failing exit code, and the
 * interactive recent-script menu with legacy import. They also cover file triggers firing while
 * the app waits for console input, where LineQueue lets a test supply the closing line later.
 */
using System.Text.Json;
using Syravel.Modern.Application.RunHistory;
using Syravel.Modern.Application.Scripting;
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Infrastructure.Windows;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Tests.Start;

public sealed class StartTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("syravel-start-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// This is the app's data folder, where the tests read runs.json, settings.json and
    /// triggers.json.
    /// </summary>
    private string Data => Path.Combine(_root, "Syravel Modern");

    /// <summary>
    /// The app reads legacy files such as RecentScripts.xml and Events.xml from this folder.
    /// </summary>
    private string Legacy => Path.Combine(_root, "syravel");

    /// <summary>
    /// Saves the script with the real serializer, so the app loads it exactly as it would a file on
    /// disk; the script takes the file name as its name.
    /// </summary>
    private string WriteScript(string name, params MacroAction[] actions)
    {
        var path = Path.Combine(_root, name);
        File.WriteAllText(path, new JsonMacroScriptSerializer().Serialize(new MacroScript(name, actions, 2, null)));
        return path;
    }

    /// <summary>
    /// Builds the app with an empty trigger-source list, so no watcher starts; the given text
    /// serves as console input.
    /// </summary>
    private SyravelModernApp App(RecordingInputActionExecutor input, string typed, StringWriter output) =>
        new(Data, Legacy, input, new Syravel.Stubs.Desktop.CoordinateTargetResolver(), () => [], new StringReader(typed), output);

    [Fact]
    public async Task Play_and_exit_plays_the_script_logs_the_run_and_remembers_the_path()
    {
        // The test expects this one click action, whose last argument is 2, to produce two
        // performed inputs and two log entries.
        var script = WriteScript("a.json", new MacroAction(MacroActionType.Click, 3, 4, "", 0, 2));
        var input = new RecordingInputActionExecutor();
        var output = new StringWriter();

        // Play-and-exit skips the interactive start, so empty console input is enough.
        var exitCode = await App(input, "", output).RunAsync(["--play-and-exit", script], default);

        Assert.Equal(0, exitCode);
        Assert.Equal(2, input.Performed.Count);
        // The controls text belongs to the interactive notice, which is not shown on this
        // automated run.
        Assert.DoesNotContain("Syravel controls", output.ToString());
        var run = Assert.Single(await new JsonRunLogStore(Path.Combine(Data, "runs.json")).LoadAsync(default));
        Assert.Equal((RunLogCompletionStatus.Completed, 2), (run.Status, run.Entries.Count));
        // The played path is remembered in settings.json.
        Assert.Contains(script, File.ReadAllText(Path.Combine(Data, "settings.json")));

        // A path to a file that does not exist makes the run return exit code 1.
        Assert.Equal(1, await App(input, "", output).RunAsync([Path.Combine(_root, "missing.json")], default));

        // A workflow package passed as a bare path is played like a script, and its keystroke
        // becomes the last performed input.
        var package = Path.Combine(_root, "flow.pkg");
        await new WorkflowPackageRepository().SaveAsync(package, new WorkflowPackage(new MacroScriptWorkflowAdapter().Import(
            new MacroScript("flow", [new MacroAction(MacroActionType.KeyDown, 0, 0, "A", 0, 1)], 2, null))), default);
        Assert.Equal(0, await App(input, "", output).RunAsync([package], default));
        Assert.Equal("A", input.Performed[^1].Action.Text);
        // The package run is expected first in the loaded log, titled with the workflow name
        // rather than the file name.
        Assert.Equal("flow", (await new JsonRunLogStore(Path.Combine(Data, "runs.json")).LoadAsync(default))[0].Title);
    }

    [Fact]
    public async Task Interactive_start_imports_legacy_recents_shows_notice_once_and_plays_a_typed_number()
    {
        var first = WriteScript("first.json", new MacroAction(MacroActionType.TypeText, 0, 0, "one", 0, 1));
        var second = WriteScript("second.json", new MacroAction(MacroActionType.TypeText, 0, 0, "two", 0, 1));
        // The legacy recent list names both scripts, and the app imports it because its own
        // settings hold no recent paths yet.
        Directory.CreateDirectory(Legacy);
        File.WriteAllText(Path.Combine(Legacy, "RecentScripts.xml"), $"<ArrayOfString><string>{first}</string><string>{second}</string></ArrayOfString>");
        // The truncated Events.xml must not stop the start; the app is expected to report that
        // triggers are off and carry on.
        File.WriteAllText(Path.Combine(Legacy, "Events.xml"), "<Events><Event>");
        var input = new RecordingInputActionExecutor();
        var output = new StringWriter();

        // The typed lines are "2", which plays the second recent script, then "9", which is out of
        // range and gets a message, then a blank line after which the run returns 0.
        Assert.Equal(0, await App(input, "2\n9\n\n", output).RunAsync([], default));

        Assert.Equal("two", Assert.Single(input.Performed).Action.Text);
        Assert.Contains($"1. {first}", output.ToString());
        Assert.Contains("No recent script is numbered 9", output.ToString());
        Assert.Contains("Triggers are off: Legacy event XML is invalid.", output.ToString());
        Assert.Contains("Syravel controls", output.ToString());
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, "settings.json")));
        // Playing the second script moves it to the front of the saved recent list.
        Assert.Equal(second, settings.RootElement.GetProperty("recentScriptPaths")[0].GetString());
        // The presented notice version is saved, which is why the next start no longer shows the
        // controls text.
        Assert.Equal("3.0", settings.RootElement.GetProperty("presentedLegalNoticeVersion").GetString());

        var again = new StringWriter();
        await App(input, "\n", again).RunAsync([], default);
        Assert.DoesNotContain("Syravel controls", again.ToString());
        // The second start lists the reordered recents, with the second script now numbered 1.
        Assert.Contains($"1. {second}", again.ToString());
    }

    [Fact]
    public async Task Running_program_plays_the_bound_script_once_per_created_file()
    {
        // The app reads triggers.json from Data at startup, and this definition binds the watched
        // folder to the script by its path.
        var watched = Directory.CreateDirectory(Path.Combine(_root, "inbox")).FullName;
        var script = WriteScript("onfile.json", new MacroAction(MacroActionType.TypeText, 0, 0, "new file", 0, 1));
        await new JsonTriggerDefinitionStore(Path.Combine(Data, "triggers.json")).SaveAsync(
            [new TriggerDefinition("inbox", TriggerType.FileCreated, watched, "onfile", script)], default);
        var input = new RecordingInputActionExecutor();
        var typed = new LineQueue();
        var output = new StringWriter();

        // Unlike App, this build supplies a real file-trigger source and a LineQueue, so RunAsync
        // keeps running until a line is added.
        var running = new SyravelModernApp(Data, Legacy, input, new Syravel.Stubs.Desktop.CoordinateTargetResolver(), () => [new WindowsFileTriggerSource()], typed, output).RunAsync([], default);
        // Files are created only after the app reports the trigger running, so the watcher is in
        // place before the first file appears.
        await WaitUntil(() => output.ToString().Contains("1 triggers are running"));
        File.WriteAllText(Path.Combine(watched, "a.txt"), "");
        // Waiting after each file checks that the count rises by exactly one per created file.
        await WaitUntil(() => input.Performed.Count == 1);
        File.WriteAllText(Path.Combine(watched, "b.txt"), "");
        await WaitUntil(() => input.Performed.Count == 2);
        // The empty line ends the console wait and lets RunAsync return its exit code.
        typed.Add("");
        Assert.Equal(0, await running);

        Assert.All(input.Performed, performed => Assert.Equal("new file", performed.Action.Text));
        var runs = await new JsonRunLogStore(Path.Combine(Data, "runs.json")).LoadAsync(default);
        // Each file-triggered play is logged as completed with the Trigger initiator.
        Assert.Equal(2, runs.Count(run => run.Initiator == RunInitiator.Trigger && run.Status == RunLogCompletionStatus.Completed));
    }

    /// <summary>
    /// Checks the condition every 50 ms and fails the test once about 10 seconds pass without it
    /// holding.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 10_000, "Timed out waiting for the program.");
            await Task.Delay(50);
        }
    }

    /// <summary>Console input whose lines arrive while the program runs.</summary>
    private sealed class LineQueue : TextReader
    {
        /// <summary>
        /// An unbounded channel lets Add succeed without blocking; ReadLineAsync waits until a line
        /// arrives or the token is canceled.
        /// </summary>
        private readonly System.Threading.Channels.Channel<string> _lines = System.Threading.Channels.Channel.CreateUnbounded<string>();

        public void Add(string line) => _lines.Writer.TryWrite(line);

        public override async ValueTask<string?> ReadLineAsync(CancellationToken cancellationToken) =>
            await _lines.Reader.ReadAsync(cancellationToken);
    }
}
