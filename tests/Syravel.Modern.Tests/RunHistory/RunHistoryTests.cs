/*
 * Covers run history end to end. RunLogBuilder assembles and redacts a run, JsonRunLogStore keeps
 * a capped newest-first list in one JSON file, and RunLogDisplayRow renders a stored run as
 * strings. The redactor and the diagnostic report builder are tested on their own; the report
 * includes a masked log tail.
 */
using System.Globalization;
using Syravel.Modern.Application.Diagnostics;
using Syravel.Modern.Application.RunHistory;
using Syravel.Modern.Application.Settings;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Tests.RunHistory;

public sealed class RunHistoryTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes with its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("syravel-runs-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Runs_are_logged_redacted_stored_newest_first_and_shown_as_rows()
    {
        var builder = new RunLogBuilder(new RunLogRedactor());
        // A cap of 2 with three appended runs drops run 1. Titles are trimmed and token values
        // masked.
        var store = new JsonRunLogStore(Path.Combine(_folder, "runs.json"), maxEntries: 2);
        for (var number = 1; number <= 3; number++)
        {
            var run = builder.Start($"  run {number} token=abc{number}  ", RunInitiator.Schedule);
            builder.RecordAction(run, new MacroAction(MacroActionType.Click, 1, 2, "", 0, 1), DateTimeOffset.UtcNow, TimeSpan.FromMilliseconds(5), RunLogEntryStatus.Completed, "Authorization: Bearer abc.def");
            // The refused approval is stored as a second entry with status Denied, which is why
            // the row below counts 2 entries.
            builder.RecordApproval(run, "risky", approved: false);
            builder.Complete(run, RunLogCompletionStatus.Completed);
            await store.AppendAsync(run, default);
        }

        var runs = await store.LoadAsync(default);

        Assert.Equal(["run 3 token=[redacted]", "run 2 token=[redacted]"], runs.Select(run => run.Title));
        Assert.Equal(("Authorization: Bearer [redacted]", MacroActionType.Click), (runs[0].Entries[0].Detail, runs[0].Entries[0].ActionType));
        Assert.Equal(RunLogEntryStatus.Denied, runs[0].Entries[1].Status);
        var row = RunLogDisplayRow.FromSnapshot(runs[0], CultureInfo.InvariantCulture);
        // The summary joins the redacted action detail with the entry count.
        Assert.Equal(("Schedule", "Completed", "2", "Authorization: Bearer [redacted] (2 entries)"), (row.Initiator, row.Status, row.Entries, row.Summary));
        // The lookup is asked for the key RunInitiator.Schedule, and its answer becomes the
        // initiator label.
        Assert.Equal("Ütemezés", RunLogDisplayRow.FromSnapshot(runs[0], CultureInfo.InvariantCulture, key => key == "RunInitiator.Schedule" ? "Ütemezés" : key).Initiator);
        File.WriteAllText(Path.Combine(_folder, "runs.json"), "not json");
        // A file that is not JSON loads as an empty history rather than throwing.
        Assert.Empty(await store.LoadAsync(default));
    }

    [Fact]
    public void Redactor_masks_each_kind_of_secret_and_keeps_its_label()
    {
        var redactor = new RunLogRedactor();
        Assert.Equal(
            "key sk-[redacted] jwt [redacted JWT] DB_PASSWORD=[redacted] plain Server=x;Password=[redacted]",
            redactor.Redact("key sk-proj-abcdefgh123 jwt eyJhbGciOiJI.eyJzdWIiOiIx.SflKxwRJSMeK DB_PASSWORD=hunter2 plain Server=x;Password=p a s s"));
        // Here the following semicolon ends the masked value, so User survives.
        Assert.Equal("Server=db;Password=[redacted];User=bob", redactor.Redact("Server=db;Password=my secret pw;User=bob"));
        Assert.Equal("AccountName=a;AccountKey=[redacted];EndpointSuffix=x", redactor.Redact("AccountName=a;AccountKey=abc==;EndpointSuffix=x"));
        Assert.Equal("", redactor.Redact(null));
    }

    [Fact]
    public void Diagnostic_report_lists_settings_script_names_and_a_redacted_log_tail()
    {
        var log = Path.Combine(_folder, "app.log");
        File.WriteAllLines(log, ["first", "second", "api_key=secret123"]);
        var settings = new AppSettings(RepeatPlaybackCount: 0, LastScriptPath: "/m/last.mcr", RecentScriptPaths: ["/m/a.mcr", " ", "/m/"]);

        // MaxLogLines 2 keeps only the last two lines. A blank version prints as unknown, and
        // RepeatPlaybackCount 0 is reported as playing until stopped.
        var report = DiagnosticReportBuilder.Build(new DiagnosticReportRequest(settings, " ", log, new DateTimeOffset(2027, 1, 2, 3, 4, 5, TimeSpan.Zero), MaxLogLines: 2));

        Assert.Contains("Created: 2027-01-02T03:04:05.0000000+00:00", report);
        Assert.Contains("Version: unknown", report);
        Assert.Contains("Run playback until stopped: True", report);
        // Paths are reduced to file names: the blank entry is dropped and the path with no file
        // name shows as (unnamed), leaving a count of 2.
        Assert.Contains($"Last script: last.mcr{Environment.NewLine}Recent scripts: 2{Environment.NewLine}1. a.mcr{Environment.NewLine}2. (unnamed)", report);
        Assert.Contains($"second{Environment.NewLine}api_key=[redacted]", report);
        Assert.DoesNotContain("first", report);
        // An empty log path yields a notice instead of a tail.
        Assert.Contains("No log file found.", DiagnosticReportBuilder.Build(new DiagnosticReportRequest(settings, "1.0", "", DateTimeOffset.UnixEpoch)));
    }
}
