/*
 * Checks the script editing helpers on scripts of TypeText actions whose texts are single letters,
 * so a script's order reads as the string Texts joins. The tests cover MacroActionListEditor edits
 * with its copy buffer, the manual action factory, line import, merging and the document session's
 * dirty state. Several expect the same script instance back when an edit cannot apply.
 */
using Syravel.Modern.Application.Editing;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Tests.Editing;

public sealed class ScriptEditingTests
{
    private static MacroAction A(string text) => new(MacroActionType.TypeText, 0, 0, text, 0, 1);

    private static MacroScript Script(params string[] texts) => new("s", texts.Select(A), 1, null);

    private static string Texts(MacroScript script) => string.Join("", script.Actions.Select(action => action.Text));

    [Fact]
    public void Editor_factory_importer_merger_and_session_edit_a_script()
    {
        var editor = new MacroActionListEditor();
        var script = Script("a", "b", "c");

        script = editor.DuplicateAt(script, 0);
        script = editor.ReplaceAt(script, 1, ManualMacroActionFactory.Create(MacroActionType.Click, 5, 6, null, -3, 2));
        // Four indices give a count of 2, so the repeated 2 and the out-of-range 9 are not copied.
        Assert.Equal(2, editor.Copy(script, [2, 2, 9, 3]));
        script = editor.PasteAt(script, 99);
        script = editor.MoveManyDown(script, [0, 1]);
        script = editor.RemoveAt(script, 0);
        script = editor.ApplyTimingToMany(script, [0, 1], -1, 0);
        Assert.Equal("bcbc", Texts(script));
        // The factory's -3 delay is stored as 0 and its null text as empty. The -1 and 0 timing
        // applied to index 0 leaves 0 and 1, so those values are not kept as given.
        Assert.Equal(new MacroAction(MacroActionType.Click, 5, 6, "", 0, 2), script.Actions[2]);
        Assert.Equal((0d, 1), (script.Actions[0].DelaySeconds, script.Actions[0].RepeatCount));

        // Lines split on CRLF and on a lone CR. The merged script keeps the target's name and
        // takes schema version 2, which only the inserted script has.
        var lines = new TextLineActionImporter().ImportText("one\r\ntwo\rthree", 0.5, 1);
        var merged = new MacroScriptMerger().InsertAt(script, new MacroScript("i", lines, 2, null), 2);
        Assert.Equal(("s", 2, "bonetwothreecbc"), (merged.Name, merged.SchemaVersion, Texts(merged)));

        var session = new MacroScriptDocumentSession(script);
        session.ReplaceDirty(merged, keepCurrentPath: true);
        Assert.True(session.IsDirty);
        session.MarkSaved("/tmp/s.json");
        session.LoadClean(script, null);
        // After a dirty replace, a save and a clean load, the session is clean with no path, at
        // revision 2.
        Assert.Equal((false, (string?)null, 2L), (session.IsDirty, session.ScriptPath, session.Revision));
    }

    [Fact]
    public void Multi_moves_keep_blocks_together_and_stop_at_the_edges()
    {
        var editor = new MacroActionListEditor();
        var script = Script("a", "b", "c", "d", "e");

        Assert.Equal("bacde", Texts(editor.MoveManyDown(script, [0])));
        Assert.Equal("acbed", Texts(editor.MoveManyDown(script, [1, 3])));
        Assert.Equal("bcade", Texts(editor.MoveManyUp(script, [1, 2])));
        // Index 0 cannot move up, so the whole move is refused and the same instance returns, even
        // though index 2 could move.
        Assert.Same(script, editor.MoveManyUp(script, [0, 2]));
        Assert.Same(script, editor.MoveManyDown(script, [4]));
        Assert.Same(script, editor.MoveUp(script, 0));
        Assert.Equal("abdce", Texts(editor.MoveUp(script, 3)));
        // Repeated and negative indices are ignored.
        Assert.Equal("ae", Texts(editor.RemoveMany(script, [1, 2, 3, 3, -1])));
        // A new editor has nothing copied, so pasting changes nothing.
        Assert.Same(script, editor.PasteAt(script, 0));
    }

    [Fact]
    public void Manual_actions_need_text_for_text_types_and_merges_keep_accurate_timing_only_when_both_have_it()
    {
        Assert.Throws<ArgumentException>(() => ManualMacroActionFactory.Create(MacroActionType.TypeText, 0, 0, " ", 0, 1));
        Assert.Throws<ArgumentException>(() => ManualMacroActionFactory.Create(MacroActionType.SetClipboardText, 0, 0, null, 0, 1));
        Assert.Equal("", ManualMacroActionFactory.Create(MacroActionType.Click, 0, 0, null, 0, 1).Text);

        var accurate = Script("a").WithPlaybackTimingMode(PlaybackTimingMode.Accurate);
        var merger = new MacroScriptMerger();
        // Accurate timing survives only when both scripts have it, and inserting at -5 puts the
        // inserted actions first.
        Assert.Equal(PlaybackTimingMode.Accurate, merger.Append(accurate, accurate).PlaybackTimingMode);
        Assert.Equal(PlaybackTimingMode.Compatible, merger.Append(accurate, Script("b")).PlaybackTimingMode);
        Assert.Equal("ba", Texts(merger.InsertAt(Script("a"), Script("b"), -5)));
    }
}
