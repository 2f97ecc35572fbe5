/*
 * Tests the settings store and the small startup rules that read AppSettings, each in a fresh
 * temporary folder that Dispose deletes. The first test saves out-of-range values through
 * JsonAppSettingsStore and checks how they come back after the round trip. It also checks that a
 * corrupt file loads as defaults. The second test runs one AppSettings value through the argument
 * parsing, instance, notice, workspace, hotkey, recent-menu, language, update and legacy-migration
 * rules, so each assertion is a worked example of one rule.
 */
using Syravel.Modern.Application;
using Syravel.Modern.Application.Localization;
using Syravel.Modern.Application.Settings;
using Syravel.Modern.Application.Updates;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Tests.Settings;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and the
    /// single-file check cannot see another test's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("syravel-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Settings_store_normalizes_what_it_loads_and_replaces_the_file_whole()
    {
        // The "s" folder does not exist yet, but loading from it still gives defaults and the
        // later save must create it.
        var path = Path.Combine(_folder, "s", "settings.json");
        var store = new JsonAppSettingsStore(path);
        Assert.Equal(new AppSettings(), await store.LoadAsync(default));

        // Every field is outside its allowed form: 5000 repeats, zero speed, padded and blank
        // hotkeys, an upper-case language, undefined enum value 7, 99 agent turns, and recent
        // paths holding a blank and a case-only duplicate.
        await store.SaveAsync(new AppSettings(
            RepeatPlaybackCount: 5000, PlaybackSpeedMultiplier: 0, StartPlaybackHotKey: " F9 ", StopPlaybackHotKey: " ",
            LanguageCode: "HU", NewMacroPlaybackTimingMode: (PlaybackTimingMode)7, AiAgentMaxTurns: 99,
            RecentScriptPaths: ["a", " ", "A", "b"]), default);
        var loaded = await store.LoadAsync(default);

        // Worked result after the round trip: 5000 clamps to 999, 0 rises to 0.01, " F9 " is
        // trimmed, the blank stop key falls back to Shift+Escape, "HU" expands to hu-HU, mode 7
        // becomes Accurate and 99 turns clamp to 30.
        Assert.Equal((999, 0.01m, "F9", "Shift+Escape", "hu-HU", PlaybackTimingMode.Accurate, 30),
            (loaded.RepeatPlaybackCount, loaded.PlaybackSpeedMultiplier, loaded.StartPlaybackHotKey, loaded.StopPlaybackHotKey, loaded.LanguageCode, loaded.NewMacroPlaybackTimingMode, loaded.AiAgentMaxTurns));
        // The blank path is dropped, and "A" counts as a duplicate of "a" ignoring case, so the
        // first spelling is kept.
        Assert.Equal(["a", "b"], loaded.RecentScriptPaths!);
        // Only settings.json may remain, so a save must leave no temporary or backup file beside
        // it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        // Truncated JSON makes the next load fall back to a default AppSettings instead of
        // throwing.
        File.WriteAllText(path, "[1,");
        Assert.Equal(new AppSettings(), await store.LoadAsync(default));
    }

    [Fact]
    public async Task Startup_rules_decide_playback_instances_notices_workspace_menu_and_updates()
    {
        // A bare path parses like --play-and-exit with both flags set, an empty first argument is
        // skipped, and only the first path is used.
        Assert.Equal(new StartupPlaybackRequest("a.json", true, true), StartupPlaybackRequest.Parse(["", "a.json", "b.json"]));
        // The --play flag matches regardless of case and clears the second flag.
        Assert.Equal(new StartupPlaybackRequest("a.json", true, false), StartupPlaybackRequest.Parse(["--PLAY", "a.json"]));
        Assert.Equal(new StartupPlaybackRequest(null, true, true), StartupPlaybackRequest.Parse(["--play-and-exit"]));
        // Both requests carry the same flags and the same second argument, and only the path
        // differs, yet they get opposite decisions.
        Assert.Equal(new StartupInstanceDecision(false, true), StartupInstancePolicy.Decide(new StartupPlaybackRequest(null, true, true), false));
        Assert.Equal(new StartupInstanceDecision(true, false), StartupInstancePolicy.Decide(StartupPlaybackRequest.Parse(["x"]), false));

        // The stop-recording and start-playback hotkeys are two spellings of the same chord, and
        // no notice version is set here.
        var settings = new AppSettings(PlayLastScriptOnStartup: true, LastScriptPath: "last.json", RecentScriptPaths: ["one", "two"],
            StopRecordingHotKey: "ctrl+ENTER", StartPlaybackHotKey: "Return + Control", LastUpdateCheckUtc: new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero));
        // The notice shows until the stored version equals CurrentNoticeVersion, and an automated
        // start skips it whatever the stored version.
        Assert.True(LegalNoticePolicy.ShouldPresent(settings, automatedStartup: false));
        Assert.False(LegalNoticePolicy.ShouldPresent(settings with { PresentedLegalNoticeVersion = LegalNoticePolicy.CurrentNoticeVersion }, false));
        Assert.False(LegalNoticePolicy.ShouldPresent(settings, automatedStartup: true));
        // The previous document is restored when no path is passed at startup, but not when one is
        // given.
        Assert.True(StartupWorkspacePolicy.ShouldRestorePreviousDocument(settings, null));
        Assert.False(StartupWorkspacePolicy.ShouldRestorePreviousDocument(settings, "given.json"));
        // "ctrl+ENTER" and "Return + Control" count as the same chord, so order, case, spacing and
        // Return for Enter are ignored, and the message quotes the first spelling.
        Assert.Equal(["Stop recording and start playback both use ctrl+ENTER."], ApplicationHotKeySettingsValidator.FindDuplicateControlHotKeys(settings));

        var selector = new RecentScriptSelector();
        // Menu entries are numbered from 1 and joined with the platform newline.
        Assert.Equal($"1. one{Environment.NewLine}2. two", selector.FormatMenu(settings));
        // Selection trims the input and counts from 1, and both 0 and non-numeric text give null
        // instead of throwing.
        Assert.Equal(("two", (string?)null, (string?)null), (selector.Select(settings, " 2 "), selector.Select(settings, "0"), selector.Select(settings, "x")));
        // Trace: remembering b gives [b], then a gives [a, b]; remembering "B" with second
        // argument 2 moves the case-insensitive match to the front in the new spelling, giving [B,
        // a].
        Assert.Equal(["B", "a"], settings.RememberScriptPath("b").RememberScriptPath("a").RememberScriptPath("B", 2).RecentScriptPaths!);

        // Codes are trimmed and expanded to a full culture name, and an unsupported code falls
        // back to en-US.
        Assert.Equal(("es-ES", "en-US"), (SupportedLanguageCatalog.NormalizeCode(" es "), SupportedLanguageCatalog.NormalizeCode("de-DE")));
        var checkedAt = settings.LastUpdateCheckUtc!.Value;
        // A check 23 hours after the last one is too soon, one at exactly 24 hours is due, and a
        // clock earlier than the last check also counts as due.
        Assert.False(UpdateCheckPolicy.ShouldCheckAutomatically(settings, checkedAt.AddHours(23), automatedStartup: false));
        Assert.True(UpdateCheckPolicy.ShouldCheckAutomatically(settings, checkedAt.AddHours(24), automatedStartup: false));
        Assert.True(UpdateCheckPolicy.ShouldCheckAutomatically(settings, checkedAt.AddHours(-1), automatedStartup: false));
        // With the setting off, no check runs even nine days later.
        Assert.False(UpdateCheckPolicy.ShouldCheckAutomatically(settings with { AutomaticallyCheckForUpdates = false }, checkedAt.AddDays(9), false));
        Assert.Equal(SyravelUpdateConfiguration.PreviewFeedUri, SyravelUpdateConfiguration.GetFeedUri(true));
        // A current version of 1.0 and a manifest of 1.1 are expected to report an available
        // update.
        Assert.True(new UpdateCheckResult(new Version(1, 0), new Version(1, 1), new UpdateManifest(new Version(1, 1), new Uri("https://updates.example/s.exe"))).IsUpdateAvailable);

        // A missing legacy file imports as an empty list rather than an error.
        Assert.Empty(await new LegacyRecentScriptsXmlImporter().ImportAsync(Path.Combine(_folder, "missing.xml"), default));
        // Settings that already hold recent paths come back as the same instance, with the legacy
        // paths left out.
        Assert.Same(settings, LegacyRecentScriptsMigration.Apply(settings, ["x"]));
        // On empty settings the imported paths are trimmed, deduplicated ignoring case, and blanks
        // are dropped.
        Assert.Equal(["x"], LegacyRecentScriptsMigration.Apply(new AppSettings(), [" x ", "X", ""], 0).RecentScriptPaths!);
    }
}
