/*
 * Turns a plan request and an API key into an AI run plan.
 */
namespace Syravel.Modern.Application.Ai;

public interface IAiRunPlanProvider
{
    Task<AiRunPlan> CreatePlanAsync(
        AiPlanRequest request,
        string apiKey,
        CancellationToken cancellationToken
    );
}
