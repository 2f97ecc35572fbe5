/*
 * Defines the immutable, JSON-persisted workflow record and the static validator its constructor
 * calls. The constructor normalises its inputs by trimming names, copying lists and cleaning
 * metadata, assigns every property, and only then runs validation, so a constructed definition has
 * passed every rule. Validation walks every flow's step tree recursively and throws
 * ArgumentException at the first broken rule. Step ids and the step count are shared across all
 * flows, so those limits apply to the whole workflow.
 */
using System.Text.Json.Serialization;

namespace Syravel.Modern.Domain.Workflows;

/// <summary>
/// A portable, cross-OS automation workflow. Workflows are persisted as JSON and must
/// not contain machine-specific data such as screen coordinates or deployment paths.
/// </summary>
public sealed record WorkflowDefinition
{
    /// <summary>
    /// The validator accepts only this exact value, so any other schemaVersion makes construction
    /// throw.
    /// </summary>
    public const int CurrentSchemaVersion = 3;

    public WorkflowDefinition(
        string name,
        string entryFlowId,
        IReadOnlyList<WorkflowFlow> flows,
        IReadOnlyList<WorkflowVariable>? variables = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        int schemaVersion = CurrentSchemaVersion)
    {
        Name = string.IsNullOrWhiteSpace(name) ? "Untitled workflow" : name.Trim();
        // A blank name falls back to a default, but a blank entry flow id throws at once, before
        // validation runs.
        EntryFlowId = string.IsNullOrWhiteSpace(entryFlowId) ? throw new ArgumentException("Entry flow id is required.", nameof(entryFlowId)) : entryFlowId.Trim();
        SchemaVersion = schemaVersion;
        // ToList copies the caller's sequence, so later changes to the source list do not reach
        // this record.
        Flows = flows?.ToList() ?? throw new ArgumentNullException(nameof(flows));
        Variables = variables?.ToList() ?? [];
        // Blank keys are dropped, keys are trimmed and null values become empty strings. Because
        // the dictionary is case-insensitive, keys such as "Mode" and " mode " collide after
        // trimming, and ToDictionary then throws.
        Metadata = (metadata ?? new Dictionary<string, string>())
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
            .ToDictionary(pair => pair.Key.Trim(), pair => pair.Value ?? string.Empty, StringComparer.OrdinalIgnoreCase);

        // Runs last because the validator reads the properties assigned above.
        WorkflowDefinitionValidator.Validate(this);
    }
    public int SchemaVersion { get; init; }

    public string Name { get; init; }
    public string EntryFlowId { get; init; }
    public IReadOnlyList<WorkflowFlow> Flows { get; init; }
    public IReadOnlyList<WorkflowVariable> Variables { get; init; }
    public IReadOnlyDictionary<string, string> Metadata { get; init; }

    /// <summary>
    /// Typed view of the optional <see cref="PlaybackTimingMetadata.ModeKey"/> metadata value.
    /// Use <see cref="WithPlaybackTimingMode"/> for explicit changes so unrelated metadata is conserved.
    /// </summary>
    [JsonIgnore]
    public PlaybackTimingMode PlaybackTimingMode => PlaybackTimingMetadata.GetMode(Metadata);

    /// <summary>
    /// Matches ids case-insensitively and throws rather than returning null when no flow matches.
    /// </summary>
    public WorkflowFlow GetFlow(string flowId) =>
        Flows.FirstOrDefault(flow => flow.Id.Equals(flowId, StringComparison.OrdinalIgnoreCase)) ??
        throw new InvalidOperationException($"Workflow flow '{flowId}' was not found.");

    /// <summary>
    /// Returns this workflow with just its playback compatibility marker changed, preserving every
    /// other metadata pair and leaving the original definition unchanged.
    /// </summary>
    public WorkflowDefinition WithPlaybackTimingMode(PlaybackTimingMode mode) => new(
        Name,
        EntryFlowId,
        Flows,
        Variables,
        PlaybackTimingMetadata.WithMode(Metadata, mode),
        SchemaVersion);
}

/// <summary>
/// Checks a definition's rules and throws ArgumentException at the first one broken; it returns
/// nothing on success.
/// </summary>
internal static class WorkflowDefinitionValidator
{
    /// <summary>
    /// The step total and the depth limit are counted across the whole workflow, not per flow.
    /// </summary>
    private const int MaximumTotalSteps = 10_000;
    private const int MaximumNestedStepDepth = 32;
    private const int MaximumActionRepeatCount = 9_999;
    private const int MaximumLoopIterations = 1_000;
    private const int MaximumAttempts = 10;
    /// <summary>
    /// Timeouts must be finite, greater than zero and no more than this value.
    /// </summary>
    private const double MaximumTimeoutSeconds = 3_600;

    public static void Validate(WorkflowDefinition workflow)
    {
        if (workflow.SchemaVersion != WorkflowDefinition.CurrentSchemaVersion)
            throw new ArgumentException($"Unsupported workflow schema version {workflow.SchemaVersion}.");

        if (workflow.Flows.Count == 0)
            throw new ArgumentException("A workflow must contain at least one flow.");

        // This null check has to run before EnsureUnique, which reads flow.Id and variable.Name.
        if (workflow.Flows.Any(flow => flow is null) || workflow.Variables.Any(variable => variable is null))
            throw new ArgumentException("Workflow flows and variables cannot contain null rows.");

        // EnsureUnique also rejects blank ids and names, and it compares them case-insensitively.
        EnsureUnique(workflow.Flows.Select(flow => flow.Id), "flow id");
        EnsureUnique(workflow.Variables.Select(variable => variable.Name), "variable name");

        if (!workflow.Flows.Any(flow => flow.Id.Equals(workflow.EntryFlowId, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"Entry flow '{workflow.EntryFlowId}' does not exist.");

        if (workflow.Variables.Any(variable => string.IsNullOrWhiteSpace(variable.Name)))
            throw new ArgumentException("Workflow variable names cannot be empty.");

        // A single step-id set serves every flow, so step ids must be unique across the entire
        // workflow, ignoring case.
        var stepIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var flowIds = workflow.Flows.Select(flow => flow.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var variableNames = workflow.Variables.Select(variable => variable.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Passed by ref so the count keeps growing across flows. For example, three flows of 4,000
        // steps each fail on the 10,001st step.
        var totalSteps = 0;
        foreach (var flow in workflow.Flows)
            ValidateSteps(flow.Steps, flowIds, variableNames, stepIds, depth: 1, ref totalSteps);
    }

    private static void ValidateSteps(
        IReadOnlyList<WorkflowStep> steps,
        IReadOnlySet<string> flowIds,
        IReadOnlySet<string> variableNames,
        ISet<string> stepIds,
        int depth,
        ref int totalSteps)
    {
        foreach (var step in steps)
        {
            // The depth check sits inside the loop, so only a non-empty list beyond depth 32
            // throws. Top-level flow steps start at depth 1.
            if (depth > MaximumNestedStepDepth)
                throw new ArgumentException($"Workflow steps cannot be nested more than {MaximumNestedStepDepth} levels deep.");

            // A step is counted before the null check, so a null row still adds to the total
            // before it is rejected.
            totalSteps++;
            if (totalSteps > MaximumTotalSteps)
                throw new ArgumentException($"A workflow cannot contain more than {MaximumTotalSteps} steps.");

            if (step is null)
                throw new ArgumentException("Workflow step lists cannot contain null rows.");

            // HashSet.Add returns false when an equal id, ignoring case, was seen in any flow or
            // branch.
            if (!stepIds.Add(step.Id))
                throw new ArgumentException($"Workflow step id '{step.Id}' is duplicated.");

            // Enum.IsDefined rejects numeric values that are not named members, such as an
            // out-of-range number read from JSON.
            if (!Enum.IsDefined(step.Kind) || !Enum.IsDefined(step.OnFailure))
                throw new ArgumentException($"Workflow step '{step.Name}' contains an unsupported enum value.");

            if (step.Target is not null && !Enum.IsDefined(step.Target.Strategy))
                throw new ArgumentException($"Workflow step '{step.Name}' contains an unsupported target strategy.");

            // This applies to every step that has a condition, not just If steps, and the
            // condition's variable must be declared.
            if (step.Condition is not null &&
                (!Enum.IsDefined(step.Condition.Operator) ||
                 !variableNames.Contains(step.Condition.VariableName)))
                throw new ArgumentException($"Workflow step '{step.Name}' contains an invalid condition.");

            // Both bounds are inclusive, so 1 to 10 attempts are allowed.
            if (step.MaxAttempts is < 1 or > MaximumAttempts)
                throw new ArgumentException($"Workflow step '{step.Name}' must use between 1 and {MaximumAttempts} attempts.");

            // IsFinite is required because NaN fails both comparisons in the pattern and would
            // otherwise pass.
            if (!double.IsFinite(step.TimeoutSeconds) || step.TimeoutSeconds is <= 0 or > MaximumTimeoutSeconds)
                throw new ArgumentException($"Workflow step '{step.Name}' timeout must be between 0 and {MaximumTimeoutSeconds} seconds.");

            // Kinds without a case here get no kind-specific check.
            switch (step.Kind)
            {
                case WorkflowStepKind.Action:
                    if (step.Action is null)
                        throw new ArgumentException($"Action step '{step.Name}' is missing its action.");
                    if (!Enum.IsDefined(step.Action.Type))
                        throw new ArgumentException($"Action step '{step.Name}' uses an unsupported action type.");
                    if (step.Action.RepeatCount is < 1 or > MaximumActionRepeatCount)
                        throw new ArgumentException($"Action step '{step.Name}' must repeat between 1 and {MaximumActionRepeatCount} times.");
                    break;
                case WorkflowStepKind.SetVariable:
                    if (!variableNames.Contains(step.VariableName))
                        throw new ArgumentException($"Set-variable step '{step.Name}' references undeclared variable '{step.VariableName}'.");
                    break;
                case WorkflowStepKind.If:
                    if (step.Condition is null)
                        throw new ArgumentException($"If step '{step.Name}' is missing its condition.");
                    break;
                case WorkflowStepKind.Loop:
                    if (step.MaxIterations is < 1 or > MaximumLoopIterations)
                        throw new ArgumentException($"Loop step '{step.Name}' must be bounded between 1 and {MaximumLoopIterations} iterations.");
                    break;
                case WorkflowStepKind.RunFlow:
                    // The referenced flow may be any flow in the workflow, including the current
                    // one, and matching ignores case.
                    if (!flowIds.Contains(step.FlowId))
                        throw new ArgumentException($"Run-flow step '{step.Name}' references unknown flow '{step.FlowId}'.");
                    break;
                case WorkflowStepKind.Agent:
                    if (string.IsNullOrWhiteSpace(step.AgentGoal))
                        throw new ArgumentException($"Agent step '{step.Name}' is missing its goal.");
                    break;
            }

            // FailureFlowId is checked only when the failure behaviour is RunFlow; otherwise it is
            // ignored.
            if (step.OnFailure is WorkflowFailureBehavior.RunFlow && !flowIds.Contains(step.FailureFlowId))
                throw new ArgumentException($"Workflow step '{step.Name}' references unknown failure flow '{step.FailureFlowId}'.");

            // Unattended AI is accepted on a non-agent step only when agent recovery is also
            // enabled.
            if (step.AllowUnattendedAgent && step.Kind is not WorkflowStepKind.Agent && !step.AllowAgentRecovery)
                throw new ArgumentException($"Workflow step '{step.Name}' can allow unattended AI only for an agent step or enabled agent recovery.");

            // Every step's Then, Else and Body lists are checked one level deeper whatever the
            // step's kind, and they share the same id set and step counter.
            ValidateSteps(step.ThenSteps, flowIds, variableNames, stepIds, depth + 1, ref totalSteps);
            ValidateSteps(step.ElseSteps, flowIds, variableNames, stepIds, depth + 1, ref totalSteps);
            ValidateSteps(step.Body, flowIds, variableNames, stepIds, depth + 1, ref totalSteps);
        }
    }

    /// <summary>
    /// Blank values and case-insensitive duplicates throw the same message. For example, flow ids
    /// "Main" and "main" clash.
    /// </summary>
    private static void EnsureUnique(IEnumerable<string> values, string label)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value) || !set.Add(value))
                throw new ArgumentException($"Workflow {label}s must be non-empty and unique.");
        }
    }
}
