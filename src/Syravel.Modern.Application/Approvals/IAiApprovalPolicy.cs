/*
 * Decides whether a whole AI run plan, or a single planned action, needs user approval.
 */
using Syravel.Modern.Application.Ai;

namespace Syravel.Modern.Application.Approvals;

public interface IAiApprovalPolicy
{
    bool RequiresPlanApproval(AiRunPlan plan);

    bool RequiresStepApproval(AiPlannedAction plannedAction);
}
