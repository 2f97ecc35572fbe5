/*
 * Tests how trigger definitions are built from "prefix:data" text, validated, edited as immutable
 * lists, persisted, imported from legacy event XML and bound to what they play. The factory cases
 * show the names it generates and the inputs it refuses. The editor looks names up ignoring case.
 * The migration test shows that a first import writes triggers.json, and a later call reads the
 * triggers back from it after the XML is deleted. The last test binds triggers to a script file, a
 * workflow package or an in-memory script found by name.
 */
using Syravel.Modern.Application.Scripting;
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Tests.Triggers;

public sealed class TriggerDefinitionTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("syravel-triggers-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Triggers_are_defined_validated_and_edited_as_lists()
    {
        // The prefix and data are trimmed and the prefix is matched regardless of case; the blank
        // script path leaves the definition with no path, and the name is built from the type and
        // the data.
        var hotkey = TriggerDefinitionFactory.Create(" HotKey : Ctrl+Shift+K ", "paste", " ");
        // Folder data "path|false" is rewritten as "path|subfolders=false", and the last argument
        // becomes RepeatCount.
        var folder = TriggerDefinitionFactory.Create("folder:/in|false", "import", "/s/import.json", 3);
        Assert.Equal(new TriggerDefinition("Hotkey Ctrl+Shift+K", TriggerType.HotKey, "Ctrl+Shift+K", "paste"), hotkey);
        Assert.Equal(("File created /in", "/in|subfolders=false", 3), (folder.Name, folder.Data, folder.RepeatCount));

        // Validation returns every problem as a message rather than stopping at the first, so a
        // blank name and a zero idle time give two.
        Assert.Equal(["Event name is required.", "Idle time must be greater than zero."], TriggerDraftValidator.Validate(" ", TriggerType.Idle, "0", "s"));
        // Data whose folder part before "|" is empty counts as no folder.
        Assert.Equal(["Folder is required."], TriggerDraftValidator.Validate("e", TriggerType.FileDeleted, "|subfolders=false", "s"));
        Assert.Empty(TriggerDraftValidator.Validate("e", TriggerType.ProcessStopped, "notepad", "s"));

        var editor = new TriggerListEditor();
        // Editors return new lists, and folder lands after hotkey because no existing name matches
        // it.
        var list = editor.AddOrReplace([hotkey], folder);
        var other = hotkey with { Name = "second", Data = "shift + LControlKey + k" };
        // Replacement finds the name ignoring case and keeps its position, so second takes the
        // hotkey's slot.
        list = editor.ReplaceByName(list, "HOTKEY CTRL+SHIFT+K", other);
        Assert.Equal(["second", "File created /in"], list.Select(trigger => trigger.Name));
        // Chords compare equal regardless of case, spacing, key order and LControlKey written for
        // Ctrl, and the message names every trigger sharing the chord.
        Assert.Equal(["Hotkey 'shift + LControlKey + k' is already used by second and Hotkey Ctrl+Shift+K."],
            TriggerListEditor.FindDuplicateHotKeys([.. list, hotkey]));
        // Removal also matches the name ignoring case.
        Assert.Equal(["second"], editor.RemoveByName(list, "file created /IN").Select(trigger => trigger.Name));
    }

    [Fact]
    public void Trigger_text_refuses_missing_parts_unknown_prefixes_and_bad_idle_times()
    {
        // The factory throws for text with no "prefix:" form, for empty data, for an unknown
        // prefix, for a negative idle time and for a blank script name.
        Assert.Throws<ArgumentException>(() => TriggerDefinitionFactory.Create("ctrl+k", "s", null));
        Assert.Throws<ArgumentException>(() => TriggerDefinitionFactory.Create("hotkey: ", "s", null));
        Assert.Throws<ArgumentException>(() => TriggerDefinitionFactory.Create("timer:5", "s", null));
        Assert.Throws<ArgumentException>(() => TriggerDefinitionFactory.Create("idle:-1", "s", null));
        Assert.Throws<ArgumentException>(() => TriggerDefinitionFactory.Create("idle:5", " ", null));
        // Hyphenated prefixes map to their trigger types.
        Assert.Equal(TriggerType.ProcessStopped, TriggerDefinitionFactory.Create("process-stopped:x", "s", null).Type);
    }

    [Fact]
    public async Task Trigger_store_profiles_and_legacy_event_import_persist_triggers()
    {
        // The "t" folder does not exist yet when the store is created.
        var store = new JsonTriggerDefinitionStore(Path.Combine(_folder, "t", "triggers.json"));
        var migration = new LegacyEventMigrationService(store, new LegacyEventXmlImporter());
        var events = Path.Combine(_folder, "Events.xml");
        // There are four legacy events: an unnamed file-rename monitor with repeat count 0, a
        // named process-terminated monitor with a padded description, and a timer and a clipboard
        // event that the expected result below leaves out.
        File.WriteAllText(events, """
            <ArrayOfEvent xmlns="urn:x">
              <Event><path>/macros/backup.json</path><triggeringTypeLocal>FileMonitorTrigger</triggeringTypeLocal><triggeringData>C:\in|Rename|false</triggeringData><playRepeatCount>0</playRepeatCount></Event>
              <Event><name>Quit</name><path>q.json</path><triggeringTypeLocal>ProcessMonitorTrigger</triggeringTypeLocal><triggeringData>notepad|Terminated</triggeringData><description> bye </description></Event>
              <Event><path>x.json</path><triggeringTypeLocal>TimerTrigger</triggeringTypeLocal><triggeringData>5</triggeringData></Event>
              <Event><path>y.json</path><triggeringTypeLocal>Clipboard</triggeringTypeLocal></Event>
            </ArrayOfEvent>
            """);

        // The first call imports the XML and saves it; the XML is then deleted, so the second
        // result can only come from triggers.json.
        var first = await migration.LoadOrMigrateAsync(events, default);
        File.Delete(events);
        var second = await migration.LoadOrMigrateAsync(events, default);

        Assert.True(first.Migrated);
        Assert.False(second.Migrated);
        Assert.Equal(first.Triggers, second.Triggers);
        // In this worked import the first name is built from the type and folder, the script name
        // is the file name without its extension, and the missing or zero repeat counts become 1.
        // In the second event "Terminated" maps to ProcessStopped and the description is trimmed.
        Assert.Equal(
            [
                new TriggerDefinition("File renamed C:\\in", TriggerType.FileRenamed, "C:\\in|subfolders=false", "backup", "/macros/backup.json", 1),
                new TriggerDefinition("Quit", TriggerType.ProcessStopped, "notepad", "q", "q.json", 1, "bye"),
            ],
            second.Triggers);

        var serializer = new TriggerProfileSerializer();
        // After the round trip the blank profile name falls back to "Trigger Profile" and the null
        // entry is dropped, leaving two triggers.
        var profile = serializer.Deserialize(serializer.Serialize(new TriggerProfile(" ", [.. second.Triggers, null!])));
        Assert.Equal(("Trigger Profile", 2), (profile.Name, profile.Triggers.Count));
        // An unsupported schema version is refused with an exception, and so is malformed event
        // XML.
        Assert.Throws<InvalidOperationException>(() => serializer.Deserialize("""{"name":"p","triggers":[],"schemaVersion":9}"""));
        Assert.Throws<InvalidOperationException>(() => new LegacyEventXmlImporter().Import("<Events>"));

        // A corrupt triggers.json loads as an empty list rather than throwing.
        File.WriteAllText(Path.Combine(_folder, "t", "triggers.json"), "{ broken");
        Assert.Empty(await store.LoadAsync(default));
    }

    [Fact]
    public async Task Triggers_bind_to_scripts_and_workflow_packages_by_path_or_name()
    {
        var scriptPath = Path.Combine(_folder, "s.json");
        var packagePath = Path.Combine(_folder, "w.pkg");
        var script = new MacroScript("named", [new MacroAction(MacroActionType.Click, 1, 1, "", 0, 1)], 2, null);
        File.WriteAllText(scriptPath, new JsonMacroScriptSerializer().Serialize(script));
        await new WorkflowPackageRepository().SaveAsync(packagePath, new WorkflowPackage(new MacroScriptWorkflowAdapter().Import(script)), default);
        // When a path is present it takes precedence, so the name "ignored" is not used to find
        // the script.
        var byPath = new TriggerDefinition("a", TriggerType.HotKey, "F1", "ignored", scriptPath);
        var byPackage = new TriggerDefinition("b", TriggerType.HotKey, "F2", "ignored", packagePath);
        // With no path, the name is matched against the in-memory scripts ignoring case.
        var byName = new TriggerDefinition("c", TriggerType.HotKey, "F3", "NAMED");

        // Bindings come back in input order; the loader resolves the paths and the script list
        // resolves the name.
        var bindings = await new TriggerBindingService([script], new StartupTriggerBindingLoader(new StartupScriptLoader())).BindAsync([byPath, byPackage, byName], default);

        Assert.True(bindings[0].TryGetScript(out var loaded) && loaded.Name == "named");
        Assert.True(bindings[1].TryGetWorkflowPackage(out var package) && package.Workflow.Name == "named");
        // A package binding holds no script, so GetScript throws instead of converting the
        // workflow.
        Assert.Throws<InvalidOperationException>(() => bindings[1].GetScript());
        // A name binding returns the listed script instance itself.
        Assert.Same(script, bindings[2].GetScript());
        Assert.Equal("named", (await new StartupTriggerScriptLoader(new StartupScriptLoader()).LoadAsync(scriptPath, default)).Name);
        Assert.Equal("named", (await new JsonTriggerScriptLoader(new JsonMacroScriptSerializer()).LoadAsync(scriptPath, default)).Name);
        // With no scripts to match, a name-only trigger fails to bind, and the path loader also
        // refuses it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new TriggerBindingService([]).BindAsync([byName], default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new StartupTriggerBindingLoader(new StartupScriptLoader()).LoadAsync(byName, default));
    }
}
