/*
 * Holds the open script together with its file path, an unsaved-changes flag and a revision
 * counter. LoadClean and ReplaceDirty swap in a new script and increase Revision, so a change of
 * content shows as a new Revision value; MarkSaved and MarkExported only update the path or flag
 * and leave Revision as it is.
 */
using System;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Editing;

public sealed class MacroScriptDocumentSession
{
    public MacroScriptDocumentSession(MacroScript initialScript)
    {
        Script = initialScript ?? throw new ArgumentNullException(nameof(initialScript));
    }

    public MacroScript Script { get; private set; }

    public string? ScriptPath { get; private set; }

    public bool IsDirty { get; private set; }

    public long Revision { get; private set; }

    public void LoadClean(MacroScript script, string? scriptPath)
    {
        Script = script ?? throw new ArgumentNullException(nameof(script));
        ScriptPath = scriptPath;
        IsDirty = false;
        Revision++;
    }

    public void ReplaceDirty(MacroScript script, bool keepCurrentPath)
    {
        Script = script ?? throw new ArgumentNullException(nameof(script));
        // Clearing the path detaches the replaced content from the previously loaded file.
        if (!keepCurrentPath)
        {
            ScriptPath = null;
        }

        IsDirty = true;
        Revision++;
    }

    public void MarkSaved(string scriptPath)
    {
        if (string.IsNullOrWhiteSpace(scriptPath))
        {
            throw new ArgumentException("Script path is required.", nameof(scriptPath));
        }

        ScriptPath = scriptPath;
        IsDirty = false;
    }

    /// <summary>
    /// Unlike MarkSaved, the current path is left as it was.
    /// </summary>
    public void MarkExported()
    {
        IsDirty = false;
    }
}
