/*
 * Runs a workflow package and defines the settings a run accepts, and the records reported for
 * each step during a run and once at its end. The run starts at the entry flow with the declared
 * variables and the overrides; every executed step counts against the operation limit and every
 * RunFlow nesting against the flow depth limit, and breaking either fails the run. Each attempt of
 * a step is bounded by its timeout; failed attempts are retried up to MaxAttempts, then the agent
 * may recover the step when allowed, and otherwise OnFailure decides: stop the run, continue, or
 * run the failure flow. A failure that stops a nested step stops the whole run.
 */
using System.Globalization;
using Syravel.Modern.Application.Playback;
using Syravel.Modern.Domain;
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

public sealed class WorkflowExecutionService
{
    private readonly IWorkflowActionExecutor _actionExecutor;
    private readonly IWorkflowTargetResolver _targetResolver;
    private readonly IWorkflowAgentExecutor _agentExecutor;
    private readonly IPlaybackClock _clock;

    public WorkflowExecutionService(
        IWorkflowActionExecutor actionExecutor,
        IWorkflowTargetResolver targetResolver,
        IWorkflowAgentExecutor agentExecutor,
        IPlaybackClock? clock = null)
    {
        _actionExecutor = actionExecutor ?? throw new ArgumentNullException(nameof(actionExecutor));
        _targetResolver = targetResolver ?? throw new ArgumentNullException(nameof(targetResolver));
        _agentExecutor = agentExecutor ?? throw new ArgumentNullException(nameof(agentExecutor));
        _clock = clock ?? new StopwatchPlaybackClock();
    }

    /// <summary>
    /// Cancellation by the caller and workflow-level failures come back as a result status instead
    /// of an exception. Null arguments and any other exception raised outside a step's own handling
    /// still reach the caller.
    /// </summary>
    public async Task<WorkflowExecutionResult> ExecuteAsync(
        WorkflowPackage package,
        WorkflowExecutionOptions options,
        IProgress<WorkflowExecutionProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(options);
        var context = new WorkflowExecutionContext(package.Workflow.Variables, options.VariableOverrides);
        // A new schedule is built for each call, so delay timing in one run does not carry into
        // the next.
        var run = new Run(package, options, context, progress, new PlaybackSchedule(_clock, options.CompensateActionExecutionTime));
        try
        {
            await RunFlowAsync(run, package.Workflow.EntryFlowId, 1, cancellationToken);
            return Result(run, WorkflowExecutionStatus.Completed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Result(run, WorkflowExecutionStatus.Cancelled);
        }
        catch (WorkflowExecutionException exception)
        {
            return Result(run, WorkflowExecutionStatus.Failed, exception.Message);
        }
    }

    /// <summary>
    /// ExecutedSteps includes the step that broke the operation limit. With a limit of 10, the
    /// eleventh step raises the count to 11 and fails the run, so the result reports 11.
    /// </summary>
    private static WorkflowExecutionResult Result(Run run, WorkflowExecutionStatus status, string failure = "") =>
        new(status, run.ExecutedSteps, run.Context.Snapshot(redactSecrets: true), failure);

    /// <summary>
    /// The entry flow is depth 1, so with a limit of 16 the sixteenth nested flow still runs and
    /// the seventeenth fails. Only RunFlow steps and failure flows add a level; If and Loop bodies
    /// keep the depth of their parent.
    /// </summary>
    private async Task RunFlowAsync(Run run, string flowId, int depth, CancellationToken cancellationToken)
    {
        if (depth > run.Options.EffectiveMaximumFlowDepth)
            throw new WorkflowExecutionException($"Workflow flows are nested more than {run.Options.EffectiveMaximumFlowDepth} levels deep.");
        await RunStepsAsync(run, run.Package.Workflow.GetFlow(flowId).Steps, depth, cancellationToken);
    }

    private async Task RunStepsAsync(Run run, IReadOnlyList<WorkflowStep> steps, int depth, CancellationToken cancellationToken)
    {
        foreach (var step in steps)
            await RunStepAsync(run, step, depth, cancellationToken);
    }

    private async Task RunStepAsync(Run run, WorkflowStep step, int depth, CancellationToken cancellationToken)
    {
        // The count rises once per step, before its first attempt, so retries add nothing.
        // Containers count themselves plus every child run. A Loop of 3 iterations over 2 body
        // steps costs 1 + 6 = 7 operations.
        if (++run.ExecutedSteps > run.Options.EffectiveMaximumOperations)
            throw new WorkflowExecutionException($"The workflow exceeded its limit of {run.Options.EffectiveMaximumOperations} operations.");

        // Started is reported once with attempt 1, not again for each retry.
        run.Report(step, WorkflowStepExecutionStatus.Started, 1);
        for (var attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string failure;
            Exception error;
            // The linked token fires on caller cancellation or when this attempt's timer runs out.
            // It is disposed after every attempt, so each retry gets a fresh timeout. For
            // containers the timeout bounds all child steps. When it fires, a child sees its own
            // incoming token cancelled and rethrows rather than failing, and the container then
            // treats the cancellation as its own timeout.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(step.TimeoutSeconds));
                try
                {
                    await ExecuteStepAsync(run, step, depth, timeout.Token);
                    run.Report(step, WorkflowStepExecutionStatus.Completed, attempt);
                    return;
                }
                catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
                {
                    (failure, error) = ($"Step '{step.Name}' timed out after {step.TimeoutSeconds.ToString(CultureInfo.InvariantCulture)} seconds.", exception);
                }
                catch (Exception exception) when (exception is not WorkflowExecutionException and not OperationCanceledException)
                {
                    (failure, error) = ($"Step '{step.Name}' failed: {exception.Message}", exception);
                }
            }

            // With MaxAttempts 3, attempts 1 and 2 report Retrying, and the third failure moves on
            // to recovery. A value of 1 or less gives a single attempt.
            if (attempt < step.MaxAttempts)
            {
                run.Report(step, WorkflowStepExecutionStatus.Retrying, attempt, failure);
                continue;
            }

            // Agent steps are excluded from recovery, so a failed agent step is never handed back
            // to the agent.
            if (step.AllowAgentRecovery && step.Kind != WorkflowStepKind.Agent && AgentAllowed(run, step))
            {
                try
                {
                    // Recovery runs under the caller's token, not the step timeout. Any variable
                    // updates the agent returns are applied even if its answer is not accepted.
                    var recovery = await AskAgentAsync(run, step, cancellationToken);
                    // The or pattern groups Completed and Continue, and the declined check applies
                    // to both. An accepted recovery reports Continued with the agent's detail
                    // rather than the step's failure message.
                    if (recovery.Decision is WorkflowAgentDecision.Completed or WorkflowAgentDecision.Continue && !recovery.UserDeclined)
                    {
                        run.Report(step, WorkflowStepExecutionStatus.Continued, attempt, recovery.Detail);
                        return;
                    }
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // A recovery that fails is no recovery: the step's OnFailure applies.
                }
            }

            // The default branch handles every value other than Continue and RunFlow, and stops
            // the run.
            switch (step.OnFailure)
            {
                case WorkflowFailureBehavior.Continue:
                    run.Report(step, WorkflowStepExecutionStatus.Continued, attempt, failure);
                    return;
                case WorkflowFailureBehavior.RunFlow:
                    run.Report(step, WorkflowStepExecutionStatus.Failed, attempt, failure);
                    // The failure flow runs one level deeper and outside this step's timeout. Its
                    // steps count against the operation limit. Once it finishes, the run goes on
                    // with the step after this one.
                    await RunFlowAsync(run, step.FailureFlowId, depth + 1, cancellationToken);
                    return;
                default:
                    run.Report(step, WorkflowStepExecutionStatus.Failed, attempt, failure);
                    // The last attempt's exception is kept as the inner exception.
                    throw new WorkflowExecutionException(failure, error);
            }
        }
    }

    private async Task ExecuteStepAsync(Run run, WorkflowStep step, int depth, CancellationToken cancellationToken)
    {
        var context = run.Context;
        switch (step.Kind)
        {
            case WorkflowStepKind.Action:
                await ExecuteActionAsync(run, step, cancellationToken);
                break;
            case WorkflowStepKind.SetVariable:
                // The value is rendered against the current variables before it is stored, so it
                // can refer to earlier variables.
                context.Set(step.VariableName, context.Render(step.Value));
                break;
            case WorkflowStepKind.If:
                // The condition is evaluated again on every attempt. A retried If reruns its whole
                // chosen branch, including steps that had already succeeded.
                await RunStepsAsync(run, Evaluate(step.Condition!, context) ? step.ThenSteps : step.ElseSteps, depth, cancellationToken);
                break;
            case WorkflowStepKind.Loop:
                // The body runs exactly MaxIterations times with no early exit, and 0 runs
                // nothing. The counter variable is set to "1", "2", "3" and keeps its last value
                // after the loop.
                for (var iteration = 1; iteration <= step.MaxIterations; iteration++)
                {
                    if (!string.IsNullOrWhiteSpace(step.VariableName))
                        context.Set(step.VariableName, iteration.ToString(CultureInfo.InvariantCulture));
                    await RunStepsAsync(run, step.Body, depth, cancellationToken);
                }

                break;
            case WorkflowStepKind.RunFlow:
                await RunFlowAsync(run, step.FlowId, depth + 1, cancellationToken);
                break;
            case WorkflowStepKind.Agent:
                // This exception is an ordinary step failure, so the step is retried and then
                // handled by OnFailure.
                if (!AgentAllowed(run, step))
                    throw new InvalidOperationException("An unattended run may use the AI agent only when both the run and the step allow it.");
                var result = await AskAgentAsync(run, step, cancellationToken);
                // A decline, Failed or RetryStep fails the attempt, so RetryStep uses up one of
                // MaxAttempts. Without a detail, the message names the decision.
                if (result.UserDeclined || result.Decision is WorkflowAgentDecision.Failed or WorkflowAgentDecision.RetryStep)
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Detail) ? $"The agent answered {result.Decision}." : result.Detail);
                break;
        }
    }

    private async Task ExecuteActionAsync(Run run, WorkflowStep step, CancellationToken cancellationToken)
    {
        // The action text is rendered on every attempt, and the step's own action is left
        // unchanged.
        var action = step.Action! with { Text = run.Context.Render(step.Action!.Text) };
        var target = step.Target ?? new WorkflowTarget();
        if (step.Target is not null)
        {
            // Targets are resolved against the package assets on every attempt. The resolved point
            // replaces the action's X and Y.
            var resolved = await _targetResolver.ResolveAsync(step.Target, run.Package.Assets, cancellationToken);
            action = action with { X = resolved.X, Y = resolved.Y };
        }

        // The delay is divided by the speed, so a 1-second delay at speed 2 asks the run's shared
        // schedule for 0.5 seconds. The value the schedule returns is passed to the executor.
        var speed = (double)run.Options.EffectiveSpeedMultiplier;
        // Each repeat gets its own scheduled delay. A RepeatCount of 0 or less executes nothing.
        for (var repeat = 0; repeat < action.RepeatCount; repeat++)
            await _actionExecutor.ExecuteAsync(action, target, run.Schedule.NextDelaySeconds(action.DelaySeconds / speed), cancellationToken);
    }

    /// <summary>
    /// Attended runs always allow the agent. Unattended runs need both the run option and the step
    /// flag.
    /// </summary>
    private static bool AgentAllowed(Run run, WorkflowStep step) =>
        run.Options.Attended || (run.Options.AllowUnattendedAgent && step.AllowUnattendedAgent);

    private async Task<WorkflowAgentResult> AskAgentAsync(Run run, WorkflowStep step, CancellationToken cancellationToken)
    {
        var goal = string.IsNullOrWhiteSpace(step.AgentGoal) ? $"Complete the workflow step '{step.Name}'." : step.AgentGoal;
        // The goal is rendered with RenderForAi, and the agent sees a redacted snapshot of the
        // variables.
        var request = new WorkflowAgentRequest(step, run.Context.RenderForAi(goal), run.Context.Snapshot(redactSecrets: true), run.Options.Attended);
        var result = await _agentExecutor.ExecuteAsync(request, cancellationToken);
        // A null update set is treated as empty. Updates are applied before any caller inspects
        // the decision.
        foreach (var update in result.VariableUpdates ?? new Dictionary<string, string>())
            run.Context.Set(update.Key, update.Value);
        return result;
    }

    /// <summary>
    /// The variable's value is compared with the rendered comparison value. Text comparisons are
    /// ordinal and case-sensitive.
    /// </summary>
    private static bool Evaluate(WorkflowCondition condition, WorkflowExecutionContext context)
    {
        var value = context.Get(condition.VariableName);
        var comparison = context.Render(condition.ComparisonValue);
        return condition.Operator switch
        {
            WorkflowConditionOperator.Equals => string.Equals(value, comparison, StringComparison.Ordinal),
            WorkflowConditionOperator.NotEquals => !string.Equals(value, comparison, StringComparison.Ordinal),
            WorkflowConditionOperator.Contains => value.Contains(comparison, StringComparison.Ordinal),
            WorkflowConditionOperator.StartsWith => value.StartsWith(comparison, StringComparison.Ordinal),
            WorkflowConditionOperator.EndsWith => value.EndsWith(comparison, StringComparison.Ordinal),
            WorkflowConditionOperator.IsEmpty => value.Length == 0,
            WorkflowConditionOperator.IsNotEmpty => value.Length > 0,
            WorkflowConditionOperator.GreaterThan => Number(value) > Number(comparison),
            WorkflowConditionOperator.GreaterThanOrEqual => Number(value) >= Number(comparison),
            WorkflowConditionOperator.LessThan => Number(value) < Number(comparison),
            WorkflowConditionOperator.LessThanOrEqual => Number(value) <= Number(comparison),
            _ => throw new InvalidOperationException($"Condition operator {condition.Operator} is not supported.")
        };
    }

    /// <summary>
    /// Parsing uses the invariant culture with NumberStyles.Number, so "1,000.5" parses but "1e3"
    /// does not. A failed parse throws and fails the step.
    /// </summary>
    private static decimal Number(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new InvalidOperationException($"'{value}' is not a number.");

    /// <summary>
    /// Per-call state shared by every nested call in one run. ExecutedSteps is the single counter
    /// behind the operation limit.
    /// </summary>
    private sealed class Run(
        WorkflowPackage package,
        WorkflowExecutionOptions options,
        WorkflowExecutionContext context,
        IProgress<WorkflowExecutionProgress>? progress,
        PlaybackSchedule schedule)
    {
        public WorkflowPackage Package { get; } = package;
        public WorkflowExecutionOptions Options { get; } = options;
        public WorkflowExecutionContext Context { get; } = context;
        public PlaybackSchedule Schedule { get; } = schedule;
        public int ExecutedSteps { get; set; }

        /// <summary>
        /// Each report carries the run-wide step count at that moment. Without a progress sink it
        /// does nothing.
        /// </summary>
        public void Report(WorkflowStep step, WorkflowStepExecutionStatus status, int attempt, string detail = "") =>
            progress?.Report(new WorkflowExecutionProgress(step.Id, step.Name, step.Kind, status, attempt, ExecutedSteps, detail));
    }
}
