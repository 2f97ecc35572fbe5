/*
 * Hands a WorkflowAgentRequest to an agent and returns its WorkflowAgentResult; the enum lists
 * four possible agent decisions.
 */
namespace Syravel.Modern.Application.Workflows;

public interface IWorkflowAgentExecutor
{
    Task<WorkflowAgentResult> ExecuteAsync(
        WorkflowAgentRequest request,
        CancellationToken cancellationToken);
}

public enum WorkflowAgentDecision
{
    Completed,
    RetryStep,
    Continue,
    Failed
}
