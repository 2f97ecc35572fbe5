/*
 * Lists run states, from still running to completed, cancelled or failed.
 */
namespace Syravel.Modern.Application.RunHistory;

public enum RunLogCompletionStatus
{
    Running,
    Completed,
    Cancelled,
    Failed,
}
