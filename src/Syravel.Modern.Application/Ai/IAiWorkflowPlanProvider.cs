/*
 * Turns a workflow build request and an API key into an AI workflow plan.
 */
namespace Syravel.Modern.Application.Ai;

public interface IAiWorkflowPlanProvider
{
    Task<AiWorkflowPlan> CreatePlanAsync(
        AiWorkflowBuildRequest request,
        string apiKey,
        CancellationToken cancellationToken
    );
}
