using System.Text.Json;
using Syravel.Modern.Application.RunHistory;
using Syravel.Modern.Application.Scripting;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Tests.Start;

public sealed class StartTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("syravel-start-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Data => Path.Combine(_root, "Syravel Modern");

    private string Legacy => Path.Combine(_root, "syravel");

    private string WriteScript(string name, params MacroAction[] actions)
    {
        var path = Path.Combine(_root, name);
        File.WriteAllText(path, new JsonMacroScriptSerializer().Serialize(new MacroScript(name, actions, 2, null)));
        return path;
    }

    private SyravelModernApp App(RecordingInputActionExecutor input, string typed, StringWriter output) =>
        new(Data, Legacy, input, new StringReader(typed), output);

    [Fact]
    public async Task Play_and_exit_plays_the_script_logs_the_run_and_remembers_the_path()
    {
        var script = WriteScript("a.json", new MacroAction(MacroActionType.Click, 3, 4, "", 0, 2));
        var input = new RecordingInputActionExecutor();
        var output = new StringWriter();

        var exitCode = await App(input, "", output).RunAsync(["--play-and-exit", script], default);

        Assert.Equal(0, exitCode);
        Assert.Equal(2, input.Performed.Count);
        Assert.DoesNotContain("Syravel controls", output.ToString());
        var run = Assert.Single(await new JsonRunLogStore(Path.Combine(Data, "runs.json")).LoadAsync(default));
        Assert.Equal((RunLogCompletionStatus.Completed, 2), (run.Status, run.Entries.Count));
        Assert.Contains(script, File.ReadAllText(Path.Combine(Data, "settings.json")));

        Assert.Equal(1, await App(input, "", output).RunAsync([Path.Combine(_root, "missing.json")], default));
    }

    [Fact]
    public async Task Interactive_start_imports_legacy_recents_shows_notice_once_and_plays_a_typed_number()
    {
        var first = WriteScript("first.json", new MacroAction(MacroActionType.TypeText, 0, 0, "one", 0, 1));
        var second = WriteScript("second.json", new MacroAction(MacroActionType.TypeText, 0, 0, "two", 0, 1));
        Directory.CreateDirectory(Legacy);
        File.WriteAllText(Path.Combine(Legacy, "RecentScripts.xml"), $"<ArrayOfString><string>{first}</string><string>{second}</string></ArrayOfString>");
        var input = new RecordingInputActionExecutor();
        var output = new StringWriter();

        Assert.Equal(0, await App(input, "2\n9\n\n", output).RunAsync([], default));

        Assert.Equal("two", Assert.Single(input.Performed).Action.Text);
        Assert.Contains($"1. {first}", output.ToString());
        Assert.Contains("No recent script is numbered 9", output.ToString());
        Assert.Contains("Syravel controls", output.ToString());
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, "settings.json")));
        Assert.Equal(second, settings.RootElement.GetProperty("recentScriptPaths")[0].GetString());
        Assert.Equal("3.0", settings.RootElement.GetProperty("presentedLegalNoticeVersion").GetString());

        var again = new StringWriter();
        await App(input, "\n", again).RunAsync([], default);
        Assert.DoesNotContain("Syravel controls", again.ToString());
        Assert.Contains($"1. {second}", again.ToString());
    }
}
