/*
 * Runs one MacroAction against a WorkflowTarget, with the delay passed in as
 * effectiveDelaySeconds.
 */
using Syravel.Modern.Domain;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Workflows;

public interface IWorkflowActionExecutor
{
    Task ExecuteAsync(
        MacroAction action,
        WorkflowTarget target,
        double effectiveDelaySeconds,
        CancellationToken cancellationToken);
}
