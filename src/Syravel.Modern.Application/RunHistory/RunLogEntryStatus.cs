/*
 * Lists entry outcomes, covering both execution progress and approval decisions.
 */
namespace Syravel.Modern.Application.RunHistory;

public enum RunLogEntryStatus
{
    Started,
    Completed,
    Cancelled,
    Failed,
    Approved,
    Denied,
}
