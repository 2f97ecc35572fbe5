namespace Syravel.Modern.Domain.Workflows;

/// <summary>
/// A reusable, target-agnostic automation flow. Flows are stored as shared resources and
/// executed by compatible controller clients.
/// </summary>
public sealed record WorkflowFlow
{
    public WorkflowFlow(
        string id,
        string name,
        IReadOnlyList<WorkflowStep> steps)
    {
        Id = string.IsNullOrWhiteSpace(id)
            ? throw new ArgumentException("Flow id is required.", nameof(id))
            : id.Trim();
        Name = string.IsNullOrWhiteSpace(name) ? Id : name.Trim();
        Steps = (steps ?? throw new ArgumentNullException(nameof(steps))).ToList();
    }

    /// <summary>Stable flow id.</summary>
    public string Id { get; init; }

    /// <summary>User-visible name.</summary>
    public string Name { get; init; }

    /// <summary>Ordered top-level steps.</summary>
    public IReadOnlyList<WorkflowStep> Steps { get; init; }
}

/// <summary>
/// A single declarative step in a reusable flow. Steps may contain nested steps for
/// branches, loops, subflows, and retry wrappers.
/// </summary>
public sealed record WorkflowStep
{
    public WorkflowStep(
        string id,
        string name,
        WorkflowStepKind kind,
        MacroAction? action = null,
        WorkflowTarget? target = null,
        string variableName = "",
        string value = "",
        WorkflowCondition? condition = null,
        IReadOnlyList<WorkflowStep>? thenSteps = null,
        IReadOnlyList<WorkflowStep>? elseSteps = null,
        IReadOnlyList<WorkflowStep>? body = null,
        string flowId = "",
        int maxIterations = 1,
        int maxAttempts = 1,
        double timeoutSeconds = 300,
        WorkflowFailureBehavior onFailure = WorkflowFailureBehavior.Stop,
        string failureFlowId = "",
        string agentGoal = "",
        bool allowAgentRecovery = false,
        bool allowUnattendedAgent = false)
    {
        Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id.Trim();
        Name = string.IsNullOrWhiteSpace(name) ? kind.ToString() : name.Trim();
        Kind = kind;
        Action = action?.Normalize();
        Target = target;
        VariableName = variableName?.Trim() ?? string.Empty;
        Value = value ?? string.Empty;
        Condition = condition;
        ThenSteps = (thenSteps ?? Array.Empty<WorkflowStep>()).ToList();
        ElseSteps = (elseSteps ?? Array.Empty<WorkflowStep>()).ToList();
        Body = (body ?? Array.Empty<WorkflowStep>()).ToList();
        FlowId = flowId?.Trim() ?? string.Empty;
        MaxIterations = maxIterations;
        MaxAttempts = maxAttempts;
        TimeoutSeconds = timeoutSeconds;
        OnFailure = onFailure;
        FailureFlowId = failureFlowId?.Trim() ?? string.Empty;
        AgentGoal = agentGoal ?? string.Empty;
        AllowAgentRecovery = allowAgentRecovery;
        AllowUnattendedAgent = allowUnattendedAgent;
    }

    /// <summary>Stable step id, unique within a flow.</summary>
    public string Id { get; init; }

    /// <summary>User-visible step name.</summary>
    public string Name { get; init; }

    /// <summary>Behavior used when executing the step.</summary>
    public WorkflowStepKind Kind { get; init; }

    /// <summary>Concrete action for action kinds.</summary>
    public MacroAction? Action { get; init; }

    /// <summary>Capability-based target description. Null uses the active controller/window.</summary>
    public WorkflowTarget? Target { get; init; }

    /// <summary>Flow variable name for variable and loop-count assignment steps.</summary>
    public string VariableName { get; init; }

    /// <summary>Action text or string variable assignment value.</summary>
    public string Value { get; init; }

    /// <summary>Condition for <see cref="WorkflowStepKind.If"/>.</summary>
    public WorkflowCondition? Condition { get; init; }

    /// <summary>Steps executed when an if condition is true.</summary>
    public IReadOnlyList<WorkflowStep> ThenSteps { get; init; }

    /// <summary>Steps executed when an if condition is false.</summary>
    public IReadOnlyList<WorkflowStep> ElseSteps { get; init; }

    /// <summary>Body steps for repeat, retry, and timeout wrappers.</summary>
    public IReadOnlyList<WorkflowStep> Body { get; init; }

    /// <summary>Referenced flow id for <see cref="WorkflowStepKind.RunFlow"/>.</summary>
    public string FlowId { get; init; }

    /// <summary>Maximum repeat count.</summary>
    public int MaxIterations { get; init; }

    /// <summary>Maximum retry attempts.</summary>
    public int MaxAttempts { get; init; }

    /// <summary>Timeout in seconds for timeout wrappers and awaits.</summary>
    public double TimeoutSeconds { get; init; }

    /// <summary>Failure behavior for action kinds.</summary>
    public WorkflowFailureBehavior OnFailure { get; init; }

    /// <summary>Subflow id to run when <see cref="WorkflowFailureBehavior.RunFlow"/> is selected.</summary>
    public string FailureFlowId { get; init; }

    /// <summary>Goal for an agent step.</summary>
    public string AgentGoal { get; init; }

    /// <summary>Permits an agent to explore fallback routes for this step.</summary>
    public bool AllowAgentRecovery { get; init; }

    /// <summary>
    /// Explicit opt-in permitting an unattended client run to invoke the external
    /// agent for this step. Distinct from <see cref="AllowAgentRecovery"/>, which
    /// governs only explicit recovery behavior.
    /// </summary>
    public bool AllowUnattendedAgent { get; init; }
}

/// <summary>
/// Logical target selectors that installed clients resolve with the best controller
/// capabilities they support. A client may ignore unsupported selectors by reporting
/// that it cannot resolve or execute the step.
/// </summary>
public sealed record WorkflowTarget(
    WorkflowTargetStrategy Strategy = WorkflowTargetStrategy.Auto,
    string ProcessName = "",
    string WindowTitle = "",
    string AutomationId = "",
    string Name = "",
    string ControlType = "",
    string ImageAssetPath = "",
    int? X = null,
    int? Y = null);
