/*
 * Locates a WorkflowTarget using named byte-array assets keyed by string, and returns a
 * WorkflowTargetResolution.
 */
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Workflows;

public interface IWorkflowTargetResolver
{
    Task<WorkflowTargetResolution> ResolveAsync(
        WorkflowTarget target,
        IReadOnlyDictionary<string, byte[]> assets,
        CancellationToken cancellationToken);
}
