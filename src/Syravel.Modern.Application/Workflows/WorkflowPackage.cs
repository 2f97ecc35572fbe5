/*
 * Holds one workflow definition with its asset files, keyed by the normalized asset path and
 * compared without regard to case. Each asset's bytes are copied when the package is built, so
 * later changes to the caller's arrays do not reach it.
 */
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Workflows;

public sealed class WorkflowPackage
{
    public WorkflowPackage(
        WorkflowDefinition workflow,
        IReadOnlyDictionary<string, byte[]>? assets = null)
    {
        Workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
        Assets = (assets ?? new Dictionary<string, byte[]>()).ToDictionary(
            static pair => WorkflowAssetPath.Normalize(pair.Key),
            static pair => pair.Value?.ToArray() ?? throw new ArgumentException(
                "Workflow assets cannot be null.",
                nameof(assets)),
            StringComparer.OrdinalIgnoreCase);
    }

    public WorkflowDefinition Workflow { get; }
    public IReadOnlyDictionary<string, byte[]> Assets { get; }
}
