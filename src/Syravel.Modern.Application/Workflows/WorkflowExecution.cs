/*
 * Enums for whole-run and per-step status, the Then, Else and Body step containers, and three ways
 * to resolve a target.
 */
namespace Syravel.Modern.Application.Workflows;

public enum WorkflowExecutionStatus
{
    Completed,
    Cancelled,
    Failed
}

public enum WorkflowStepExecutionStatus
{
    Started,
    Retrying,
    Completed,
    Failed,
    Continued
}

public enum WorkflowStepContainer
{
    Then,
    Else,
    Body
}

public enum WorkflowTargetResolutionMethod
{
    UiAutomation,
    Image,
    Coordinates
}
