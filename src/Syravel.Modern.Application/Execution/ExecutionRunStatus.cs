/*
 * Lists the outcomes an execution run can report: completed, busy or cancelled.
 */
namespace Syravel.Modern.Application.Execution;

public enum ExecutionRunStatus
{
    Completed,
    Busy,
    Cancelled,
}
