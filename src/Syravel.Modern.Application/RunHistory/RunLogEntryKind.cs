/*
 * Lists the kinds of run log entry: actions, approvals, AI decisions and checks.
 */
namespace Syravel.Modern.Application.RunHistory;

public enum RunLogEntryKind
{
    Action,
    Approval,
    AiDecision,
    Check,
}
