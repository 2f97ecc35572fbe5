/*
 * Defines the settings a workflow run accepts, and the records reported for each step during a run
 * and once at its end.
 */
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Workflows;

public sealed record WorkflowExecutionOptions(
    decimal SpeedMultiplier = 1m,
    bool CompensateActionExecutionTime = true,
    bool Attended = true,
    int MaximumFlowDepth = 16,
    IReadOnlyDictionary<string, string>? VariableOverrides = null,
    int MaximumOperations = WorkflowExecutionOptions.DefaultMaximumOperations,
    bool AllowUnattendedAgent = false)
{
    public const int DefaultMaximumOperations = 10000;
    public const int MaximumAllowedOperations = 1000000;

    /// <summary>
    /// A zero or negative multiplier falls back to 1, so -2 runs at normal speed.
    /// </summary>
    public decimal EffectiveSpeedMultiplier => SpeedMultiplier <= 0 ? 1 : SpeedMultiplier;

    /// <summary>
    /// Depth is held between 1 and 64; 0 becomes 1 and 100 becomes 64.
    /// </summary>
    public int EffectiveMaximumFlowDepth => Math.Clamp(MaximumFlowDepth, 1, 64);

    /// <summary>
    /// The operation limit is held between 1 and MaximumAllowedOperations, so 5,000,000 becomes
    /// 1,000,000.
    /// </summary>
    public int EffectiveMaximumOperations => Math.Clamp(MaximumOperations, 1, MaximumAllowedOperations);
}

public sealed record WorkflowExecutionProgress(
    string StepId,
    string StepName,
    WorkflowStepKind StepKind,
    WorkflowStepExecutionStatus Status,
    int Attempt,
    int ExecutedSteps,
    string Detail = "");

public sealed record WorkflowExecutionResult(
    WorkflowExecutionStatus Status,
    int ExecutedSteps,
    IReadOnlyDictionary<string, string> Variables,
    string FailureMessage = "");
