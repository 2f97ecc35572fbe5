/*
 * Stands in for the agent executor when no agent is configured, and fails every request.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Syravel.Modern.Application.Workflows;

/// <summary>
/// Explicit production implementation that prevents unit/headless workflow code
/// from inventing agent output when no runtime agent has been configured.
/// </summary>
public sealed class DisabledWorkflowAgentExecutor : IWorkflowAgentExecutor
{
    private readonly string _message;
    public DisabledWorkflowAgentExecutor(string message = "AI agent execution is not configured.")
        => _message = string.IsNullOrWhiteSpace(message) ? "AI agent execution is not configured." : message;
    /// <summary>
    /// Throws synchronously from the call itself, never returning a faulted task. The request is
    /// not inspected.
    /// </summary>
    public Task<WorkflowAgentResult> ExecuteAsync(WorkflowAgentRequest request, CancellationToken cancellationToken)
        => throw new System.InvalidOperationException(_message);
}
