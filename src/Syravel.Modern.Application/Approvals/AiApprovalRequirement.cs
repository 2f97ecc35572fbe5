/*
 * Lists when AI activity needs user approval: never, for the plan, or for risky steps.
 */
namespace Syravel.Modern.Application.Approvals;

public enum AiApprovalRequirement
{
    None,
    Plan,
    RiskyStep,
}
