/*
 * Stand-in for the Windows workflow target resolver (UI Automation, images on screen): this
 * machine has no Windows desktop, so only a target's stored coordinates resolve; a UI Automation
 * or image target needs Windows.
 */
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Stubs.Desktop;

public sealed class CoordinateTargetResolver : IWorkflowTargetResolver
{
    public Task<WorkflowTargetResolution> ResolveAsync(
        WorkflowTarget target,
        IReadOnlyDictionary<string, byte[]> assets,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        return target.X is { } x && target.Y is { } y
            ? Task.FromResult(new WorkflowTargetResolution(x, y, WorkflowTargetResolutionMethod.Coordinates, 1, "Stored coordinates"))
            : throw new InvalidOperationException("Only stored coordinates resolve here; UI Automation and image targets need Windows.");
    }
}
