/*
 * Exercises how scripts are stored and read back. The tests cover the JSON repository and
 * serializer, the legacy plain-text and zip package formats, workflow package detection, the
 * startup loader, and timing-mode metadata. Sample is the shared script: its name is padded, its
 * SendText text contains a semicolon and it has fractional delays, which tests the legacy line
 * format. Its Accurate timing mode lives in metadata.
 */
using System.IO.Compression;
using System.Text;
using Syravel.Modern.Application.Scripting;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Tests.Scripting;

public sealed class ScriptStorageTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("syravel-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static MacroScript Sample() => new MacroScript(
        "  Login  ",
        [
            new MacroAction(MacroActionType.Click, 10, 20, "", 0.5, 1),
            new MacroAction(MacroActionType.SendText, 0, 0, "a;b", 1.25, 2),
        ],
        MacroScript.CurrentSchemaVersion,
        new Dictionary<string, string> { ["author"] = "me" }).WithPlaybackTimingMode(PlaybackTimingMode.Accurate);

    [Fact]
    public async Task Json_repository_saves_and_loads_a_script()
    {
        var repository = new JsonMacroScriptRepository(new JsonMacroScriptSerializer());
        // The sub folder does not exist yet, so SaveAsync must create it.
        var path = Path.Combine(_folder, "sub", "login.json");

        await repository.SaveAsync(path, Sample(), CancellationToken.None);
        var loaded = await repository.LoadAsync(path, CancellationToken.None);

        // The name comes back trimmed, and metadata keys ignore case, since AUTHOR finds author.
        Assert.Equal("Login", loaded.Name);
        Assert.Equal(Sample().Actions, loaded.Actions);
        Assert.Equal(PlaybackTimingMode.Accurate, loaded.PlaybackTimingMode);
        Assert.Equal("me", loaded.Metadata["AUTHOR"]);
        // Only the saved file is left in the folder, with nothing beside it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void Json_reader_refuses_bad_versions_rows_and_types()
    {
        var serializer = new JsonMacroScriptSerializer();
        // Refused in turn: schema 3, a null action, numeric type 99, a Jump in a schema 1 file,
        // and text that is not JSON.
        Assert.Throws<ScriptFormatException>(() => serializer.Deserialize("{\"schemaVersion\":3,\"name\":\"x\",\"actions\":[]}"));
        Assert.Throws<ScriptFormatException>(() => serializer.Deserialize("{\"schemaVersion\":2,\"name\":\"x\",\"actions\":[null]}"));
        Assert.Throws<ScriptFormatException>(() => serializer.Deserialize("{\"schemaVersion\":2,\"name\":\"x\",\"actions\":[{\"type\":99}]}"));
        Assert.Throws<ScriptFormatException>(() => serializer.Deserialize("{\"schemaVersion\":1,\"name\":\"x\",\"actions\":[{\"type\":\"Jump\",\"text\":\"1\",\"repeatCount\":1}]}"));
        Assert.Throws<ScriptFormatException>(() => serializer.Deserialize("not json"));
    }

    [Fact]
    public void Legacy_plain_text_and_package_round_trip()
    {
        var exporter = new LegacyMacroScriptExporter();
        var importer = new LegacyMacroScriptImporter();

        var text = exporter.ExportPlainText(Sample());
        // Each line is x;y;text;delay;type;repeat. SendText is written as SendKeys, the text a;b
        // goes out unescaped, and delays use a dot.
        Assert.Equal("10;20;;0.5;Click;1" + Environment.NewLine + "0;0;a;b;1.25;SendKeys;2" + Environment.NewLine, text);

        var package = exporter.ExportPackage(Sample(), "script.txt");
        // The package bytes never show SendKeys as readable text. Importing still restores the
        // same actions, marked with the previous schema version.
        Assert.DoesNotContain("SendKeys", Encoding.UTF8.GetString(package));
        var imported = importer.ImportPackage("Login", package);
        Assert.Equal(Sample().Actions, imported.Actions);
        Assert.Equal(MacroScript.PreviousSchemaVersion, imported.SchemaVersion);

        // Lines starting with $ and blank lines are skipped. The comma in 1,5 reads as 1.5, and
        // CmdPrompt maps to Command.
        var withComma = importer.ImportPlainText("x", "$ comment\n\n1;2;cmd /c dir;1,5;CmdPrompt;1");
        Assert.Equal(new MacroAction(MacroActionType.Command, 1, 2, "cmd /c dir", 1.5, 1), Assert.Single(withComma.Actions));
    }

    [Fact]
    public void Legacy_formats_refuse_damage_and_unsupported_actions()
    {
        var exporter = new LegacyMacroScriptExporter();
        var importer = new LegacyMacroScriptImporter();
        var jump = new MacroScript("j", [new MacroAction(MacroActionType.Jump, 0, 0, "1", 0, 1)], 2, null);

        Assert.Throws<ScriptFormatException>(() => exporter.ExportPlainText(jump));
        // The message names the failing line, counted from 1: the second row lacks a field.
        Assert.Contains("line 2", Assert.Throws<ScriptFormatException>(() => importer.ImportPlainText("x", "1;2;a;0;Click;1\n1;2;0;Bogus;1")).Message);
        Assert.Throws<ScriptFormatException>(() => importer.ImportPlainText("x", "1;2;a;0;Teleport;1"));

        var package = exporter.ExportPackage(Sample(), "script.txt");
        // Swaps the sixth character from the end between A and B; the import fails with a
        // FormatException inside, so the entry's content is checked, not just unpacked.
        var damaged = Repack(package, text => text[..^6] + (text[^6] == 'A' ? "B" : "A") + text[^5..]);
        Assert.IsType<FormatException>(Assert.Throws<ScriptFormatException>(() => importer.ImportPackage("x", damaged)).InnerException);
        // Both plain text in the entry and bytes that are not a zip are refused.
        Assert.Throws<ScriptFormatException>(() => importer.ImportPackage("x", Repack(package, _ => "plain text")));
        Assert.Throws<ScriptFormatException>(() => importer.ImportPackage("x", [1, 2, 3]));
    }

    [Fact]
    public async Task Format_detection_and_startup_loading_follow_content()
    {
        var json = Path.Combine(_folder, "a.json");
        var plain = Path.Combine(_folder, "b.mcr");
        var legacyPackage = Path.Combine(_folder, "c.mcr");
        var workflowPackage = Path.Combine(_folder, "d.pkg");
        File.WriteAllText(json, new JsonMacroScriptSerializer().Serialize(Sample()));
        File.WriteAllText(plain, "5;6;;0;Click;1");
        File.WriteAllBytes(legacyPackage, new LegacyMacroScriptExporter().ExportPackage(Sample(), "c"));
        // Only the zip with a manifest.json entry counts as a workflow package; the legacy
        // package, also a zip, does not.
        using (var archive = ZipFile.Open(workflowPackage, ZipArchiveMode.Create))
            archive.CreateEntry("manifest.json");

        Assert.True(ScriptFileFormatDetector.IsWorkflowPackagePath(workflowPackage));
        Assert.False(ScriptFileFormatDetector.IsWorkflowPackagePath(legacyPackage));
        Assert.False(ScriptFileFormatDetector.IsWorkflowPackagePath(json));
        // A missing file is not a workflow package, and checking it does not throw.
        Assert.False(ScriptFileFormatDetector.IsWorkflowPackagePath(Path.Combine(_folder, "missing")));

        var loader = new StartupScriptLoader();
        Assert.Equal("Login", (await loader.LoadAsync(json, default)).Name);
        // A plain-text script is named after its file without extension.
        Assert.Equal("b", (await loader.LoadAsync(plain, default)).Name);
        Assert.Equal(2, (await loader.LoadAsync(legacyPackage, default)).Actions.Count);
        // The startup loader refuses workflow packages, and a file holding only whitespace is a
        // format error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => loader.LoadAsync(workflowPackage, default));
        File.WriteAllText(plain, " \n");
        await Assert.ThrowsAsync<ScriptFormatException>(() => loader.LoadAsync(plain, default));
    }

    [Fact]
    public void Playback_timing_metadata_defaults_to_compatible_and_changes_one_key()
    {
        // Missing metadata and the values "7" and "fast" all fall back to Compatible.
        Assert.Equal(PlaybackTimingMode.Compatible, PlaybackTimingMetadata.GetMode(null));
        Assert.Equal(PlaybackTimingMode.Compatible, PlaybackTimingMetadata.GetMode(new Dictionary<string, string> { [PlaybackTimingMetadata.ModeKey] = "7" }));
        Assert.Equal(PlaybackTimingMode.Compatible, PlaybackTimingMetadata.GetMode(new Dictionary<string, string> { [PlaybackTimingMetadata.ModeKey] = "fast" }));

        var original = new Dictionary<string, string> { ["other"] = "x" };
        // WithMode returns a new dictionary whose keys ignore case and leaves the original with
        // its single entry.
        var changed = PlaybackTimingMetadata.WithMode(original, PlaybackTimingMode.Accurate);
        Assert.Equal(PlaybackTimingMode.Accurate, PlaybackTimingMetadata.GetMode(changed));
        Assert.Equal("x", changed["OTHER"]);
        Assert.Single(original);
    }

    /// <summary>
    /// Rebuilds a package as a zip whose only entry, script.txt, holds the changed text of the
    /// first entry.
    /// </summary>
    private static byte[] Repack(byte[] package, Func<string, string> change)
    {
        using var input = new ZipArchive(new MemoryStream(package));
        using var reader = new StreamReader(input.Entries[0].Open());
        var text = change(reader.ReadToEnd());
        using var output = new MemoryStream();
        // leaveOpen lets the stream be read after disposing the archive, which finishes writing
        // the zip.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry("script.txt").Open()))
            writer.Write(text);
        return output.ToArray();
    }
}
