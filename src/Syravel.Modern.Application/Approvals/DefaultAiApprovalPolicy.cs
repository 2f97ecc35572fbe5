/*
 * Every plan requires approval, while a single step requires approval only when its own
 * ApprovalRequirement is RiskyStep.
 */
using Syravel.Modern.Application.Ai;

namespace Syravel.Modern.Application.Approvals;

public sealed class DefaultAiApprovalPolicy : IAiApprovalPolicy
{
    public bool RequiresPlanApproval(AiRunPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return true;
    }

    public bool RequiresStepApproval(AiPlannedAction plannedAction)
    {
        ArgumentNullException.ThrowIfNull(plannedAction);
        return plannedAction.ApprovalRequirement == AiApprovalRequirement.RiskyStep;
    }
}
