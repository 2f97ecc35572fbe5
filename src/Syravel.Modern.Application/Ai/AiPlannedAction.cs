/*
 * Pairs a macro action with its stated reason and the approval requirement for that one step.
 */
using Syravel.Modern.Application.Approvals;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Ai;

public sealed record AiPlannedAction(
    MacroAction Action,
    string Reason,
    AiApprovalRequirement ApprovalRequirement);
