/*
 * Tracks the workflow package the designer is editing, where it was last saved, whether it has
 * unsaved edits, and a revision counter. LoadClean swaps in a package read from disk, ReplaceDirty
 * swaps in an edited package, and MarkSaved records a finished save. Paths are kept as full paths,
 * or null when blank.
 */
namespace Syravel.Modern.Application.Workflows;

/// <summary>
/// Owns the in-memory workflow document used by the designer and the workflow file save location.
/// </summary>
public sealed class WorkflowDocumentSession
{
    public WorkflowDocumentSession(WorkflowPackage package, string? filePath = null)
    {
        Package = package ?? throw new ArgumentNullException(nameof(package));
        FilePath = NormalizePath(filePath);
    }

    public WorkflowPackage Package { get; private set; }

    public string? FilePath { get; private set; }

    public bool IsDirty { get; private set; }

    public long Revision { get; private set; }

    public void LoadClean(WorkflowPackage package, string filePath)
    {
        Package = package ?? throw new ArgumentNullException(nameof(package));
        FilePath = NormalizePath(filePath) ?? throw new ArgumentException("Workflow file path is required.", nameof(filePath));
        IsDirty = false;
        // Revision counts package replacements only; MarkSaved leaves it alone because the package
        // itself does not change on save.
        Revision++;
    }

    public void ReplaceDirty(WorkflowPackage package)
    {
        Package = package ?? throw new ArgumentNullException(nameof(package));
        IsDirty = true;
        Revision++;
    }

    public void MarkSaved(string filePath)
    {
        FilePath = NormalizePath(filePath) ?? throw new ArgumentException("Workflow file path is required.", nameof(filePath));
        IsDirty = false;
    }

    private static string? NormalizePath(string? filePath)
    {
        return string.IsNullOrWhiteSpace(filePath) ? null : Path.GetFullPath(filePath);
    }
}
