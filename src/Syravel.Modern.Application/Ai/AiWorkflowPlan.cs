/*
 * Holds the plan a provider returns and the request sent to it, and counts a plan's operations,
 * nested ones included.
 */
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Ai;

public sealed record AiWorkflowPlan(
    string Title,
    string Summary,
    IReadOnlyList<WorkflowVariable> Variables,
    IReadOnlyList<WorkflowStep> Steps,
    IReadOnlyDictionary<string, string> Reasons)
{
    public int OperationCount => Steps.Sum(CountOperations);

    /// <summary>
    /// Each step counts once plus its ThenSteps, ElseSteps and Body, recursively. A step with two
    /// then steps and one else step counts 4.
    /// </summary>
    private static int CountOperations(WorkflowStep step)
    {
        return 1 +
               step.ThenSteps.Sum(CountOperations) +
               step.ElseSteps.Sum(CountOperations) +
               step.Body.Sum(CountOperations);
    }
}

public sealed record AiWorkflowBuildRequest(
    string Goal,
    string Model,
    WorkflowDefinition CurrentWorkflow,
    string TargetFlowId,
    IReadOnlyDictionary<string, string> Arguments,
    DesktopAgentObservation? Observation = null);
