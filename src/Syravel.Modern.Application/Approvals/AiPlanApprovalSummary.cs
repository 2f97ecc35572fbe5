/*
 * Counts how many actions in an AI plan the given policy flags as needing step approval. It turns
 * that count into the confirmation flag and the prompt shown before the steps are added.
 */
using Syravel.Modern.Application.Ai;

namespace Syravel.Modern.Application.Approvals;

public sealed record AiPlanApprovalSummary(
    bool RequiresRiskyStepConfirmation,
    int RiskyStepCount,
    string Message)
{
    public static AiPlanApprovalSummary FromPlan(AiRunPlan plan, IAiApprovalPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(policy);

        var riskyStepCount = plan.Actions.Count(policy.RequiresStepApproval);
        return new AiPlanApprovalSummary(
            RequiresRiskyStepConfirmation: riskyStepCount > 0,
            RiskyStepCount: riskyStepCount,
            Message: riskyStepCount == 1
                ? "This AI plan includes 1 risky action. Add it anyway?"
                : $"This AI plan includes {riskyStepCount} risky actions. Add them anyway?");
    }
}
