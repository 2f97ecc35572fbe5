/*
 * Tests workflow editing and the package format. The first test imports a workflow from a macro
 * script and reshapes it with WorkflowDefinitionEditor, where each call returns a new workflow
 * that the next call takes. It then checks a document session's dirty state and revision, and
 * which workflows can be exported back to a script. The second test saves a package with an asset
 * and reads it back. It then uses the zip helpers to tamper with the serialized bytes and checks
 * that each misplaced or escaping entry, a wrong manifest format, bytes that are not a zip, and
 * oversized content are refused.
 */
using System.IO.Compression;
using System.Text;
using Syravel.Modern.Application.Scripting;
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Tests.Workflows;

public sealed class WorkflowEditingTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("syravel-workflows-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Builds a one-action step whose id doubles as its name, so step order can be checked through
    /// Ids.
    /// </summary>
    private static WorkflowStep Click(string id) => new(id, id, WorkflowStepKind.Action, new MacroAction(MacroActionType.Click, 1, 2, "", 0, 1));

    /// <summary>
    /// Joins step ids with commas so a whole sequence compares in one assertion.
    /// </summary>
    private static string Ids(IEnumerable<WorkflowStep> steps) => string.Join(",", steps.Select(step => step.Id));

    [Fact]
    public void Editor_session_and_adapter_edit_convert_and_preview_workflows()
    {
        var adapter = new MacroScriptWorkflowAdapter();
        // For these two actions the import is expected to produce one step in the main entry flow,
        // with id action-0001.
        var script = new MacroScript("s", [new MacroAction(MacroActionType.FocusWindow, 0, 0, "Notepad", 0, 1), new MacroAction(MacroActionType.Click, 0, 0, "", 0, 0)], 1, null);
        var workflow = adapter.Import(script);
        Assert.Equal(("main", "action-0001"), (workflow.EntryFlowId, Ids(workflow.Flows[0].Steps)));

        var editor = new WorkflowDefinitionEditor();
        // The flow id "MAIN" matches regardless of case, and a point naming only the flow adds the
        // loop and click c at the end of that flow.
        workflow = editor.InsertSteps(workflow, new WorkflowInsertionPoint("MAIN"),
            [new WorkflowStep("loop", "loop", WorkflowStepKind.Loop, maxIterations: 2), Click("c")]);
        // A point naming a step and Body inserts into that loop's body.
        workflow = editor.InsertSteps(workflow, new WorkflowInsertionPoint("main", "loop", WorkflowStepContainer.Body), [Click("b1"), Click("b2")]);
        // Moving b2 by -1 puts it ahead of b1 within the body.
        workflow = editor.MoveStep(workflow, "b2", -1);
        workflow = editor.AddFlow(workflow, new WorkflowFlow("sub", "Sub", [Click("s1")]));
        // Replacement keeps the position, so c becomes a step that runs the sub flow.
        workflow = editor.ReplaceStep(workflow, "c", new WorkflowStep("run", "run", WorkflowStepKind.RunFlow, flowId: "sub"));
        // b3 is appended to the loop body and b1 removed, leaving b2,b3.
        workflow = editor.RemoveStep(editor.AppendNestedStep(workflow, "loop", WorkflowStepContainer.Body, Click("b3")), "b1");
        workflow = editor.ReplaceVariables(workflow, [new WorkflowVariable("v")]);

        Assert.Equal("action-0001,loop,run", Ids(workflow.Flows[0].Steps));
        Assert.Equal("b2,b3", Ids(workflow.Flows[0].Steps[1].Body));
        // Removing the entry flow fails, a RunFlow step has no Then branch to append to, and
        // removing sub, which run still calls, throws ArgumentException.
        Assert.Throws<InvalidOperationException>(() => editor.RemoveFlow(workflow, "main"));
        Assert.Throws<InvalidOperationException>(() => editor.AppendNestedStep(workflow, "run", WorkflowStepContainer.Then, Click("x")));
        Assert.Throws<ArgumentException>(() => editor.RemoveFlow(workflow, "sub"));
        // The preview flattens the workflow into actions: the focus action's text, followed by
        // three actions with empty text.
        Assert.Equal(["Notepad", "", "", ""], adapter.CreatePreview(workflow).Actions.Select(action => action.Text));

        // A blank file path gives a session with no file yet; ReplaceDirty then MarkSaved is
        // expected to leave it clean at revision 1, with the path made absolute.
        var session = new WorkflowDocumentSession(new WorkflowPackage(workflow), " ");
        session.ReplaceDirty(new WorkflowPackage(editor.RemoveStep(workflow, "run")));
        session.MarkSaved("flow.pkg");
        Assert.Equal((false, Path.GetFullPath("flow.pkg"), 1L), (session.IsDirty, session.FilePath, session.Revision));

        // A plain imported script exports back as one action at schema version 2.
        var roundTrip = adapter.Export(adapter.Import(script));
        Assert.Equal((2, 1), (roundTrip.SchemaVersion, roundTrip.Actions.Count));
        // Both the edited workflow and a script workflow whose step is given a Target fail to
        // export.
        Assert.Throws<ScriptFormatException>(() => adapter.Export(workflow));
        Assert.Throws<ScriptFormatException>(() => adapter.Export(editor.ReplaceStep(adapter.Import(script), "action-0001",
            Click("action-0001") with { Target = new WorkflowTarget(X: 1, Y: 1) })));
    }

    [Fact]
    public async Task Packages_round_trip_with_assets_and_refuse_unsafe_or_foreign_content()
    {
        var workflow = new MacroScriptWorkflowAdapter().Import(new MacroScript("s", [new MacroAction(MacroActionType.Click, 0, 0, "", 0, 1)], 1, null));
        // The asset key uses a backslash and mixed case.
        var package = new WorkflowPackage(workflow, new Dictionary<string, byte[]> { ["img\\button.png"] = [1, 2, 3] });
        var path = Path.Combine(_folder, "sub", "flow.pkg");
        var repository = new WorkflowPackageRepository();

        await repository.SaveAsync(path, package, default);
        var loaded = await repository.LoadAsync(path, default);

        // The backslash key is found under "IMG/BUTTON.PNG" after loading.
        Assert.Equal([1, 2, 3], loaded.Assets["IMG/BUTTON.PNG"]);
        Assert.Equal(("s", "action-0001"), (loaded.Workflow.Name, Ids(loaded.Workflow.Flows[0].Steps)));
        // Saving creates the missing sub folder and leaves only the package file in it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));

        // Parent references, rooted and drive-relative paths, empty segments and blank names are
        // refused as soon as the package is built.
        foreach (var unsafePath in new[] { "../x.png", "/abs.png", "c:x.png", "a//b.png", " " })
            Assert.Throws<ArgumentException>(() => new WorkflowPackage(workflow, new Dictionary<string, byte[]> { [unsafePath] = [] }));

        var serializer = new WorkflowPackageSerializer();
        var bytes = serializer.Serialize(package);
        // Each tampered archive is refused on read: an entry outside assets, an ASSETS folder in
        // the wrong case, a path escaping through "..", a manifest naming another format, and
        // bytes that are not a zip.
        Assert.Throws<ScriptFormatException>(() => serializer.Deserialize(AddEntry(bytes, "notes.txt", "x")));
        Assert.Throws<ScriptFormatException>(() => serializer.Deserialize(AddEntry(bytes, "ASSETS/img/button.png", "x")));
        Assert.Throws<ScriptFormatException>(() => serializer.Deserialize(AddEntry(bytes, "assets/../evil.png", "x")));
        Assert.Throws<ScriptFormatException>(() => serializer.Deserialize(ReplaceEntry(bytes, "manifest.json", """{"format":"other","schemaVersion":3,"workflowEntry":"workflow.json"}""")));
        Assert.Throws<ScriptFormatException>(() => serializer.Deserialize([1, 2, 3]));
        // Five 24 MiB assets, 120 MiB in total, are refused while writing.
        var big = new WorkflowPackage(workflow, Enumerable.Range(0, 5).ToDictionary(index => $"a{index}.bin", _ => new byte[24 * 1024 * 1024]));
        Assert.Contains("content exceeds", Assert.Throws<ScriptFormatException>(() => serializer.Serialize(big)).Message);
    }

    /// <summary>
    /// Disposing the writer closes the new entry's stream before Edit disposes the archive.
    /// </summary>
    private static byte[] AddEntry(byte[] package, string name, string content) => Edit(package, archive =>
    {
        using var writer = new StreamWriter(archive.CreateEntry(name).Open(), Encoding.UTF8);
        writer.Write(content);
    });

    private static byte[] ReplaceEntry(byte[] package, string name, string content) => Edit(package, archive =>
    {
        archive.GetEntry(name)!.Delete();
        using var writer = new StreamWriter(archive.CreateEntry(name).Open(), Encoding.UTF8);
        writer.Write(content);
    });

    /// <summary>
    /// Copies the package into a growable stream and opens it for update; the archive writes its
    /// changes when disposed, and leaveOpen keeps the stream usable afterwards so ToArray returns
    /// the edited bytes.
    /// </summary>
    private static byte[] Edit(byte[] package, Action<ZipArchive> edit)
    {
        using var stream = new MemoryStream();
        stream.Write(package);
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Update, leaveOpen: true))
            edit(archive);
        return stream.ToArray();
    }
}
