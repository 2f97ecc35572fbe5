/*
 * Tests for the workflow engine, driving WorkflowExecutionService through recording doubles and
 * checking what input reached the desktop, how the run ended, what variables it left and what
 * progress it reported. The helpers Package and Action build workflows tersely. Run wires a fresh
 * engine per call, with a recording input executor, coordinate target resolution and an agent that
 * is disabled unless one is passed. It hands back the recorder and progress sink so each test can
 * assert on the side effects as well as the result.
 */
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain;
using Syravel.Modern.Domain.Workflows;
using Syravel.Stubs.Desktop;

namespace Syravel.Modern.Tests.Workflows;

public sealed class WorkflowExecutionServiceTests
{
    /// <summary>
    /// The step id also serves as its name, and every action is placed at (1,2). Expected strings
    /// therefore end in "1,2" unless a target overrides the position.
    /// </summary>
    private static WorkflowStep Action(string id, MacroActionType type, string text = "", WorkflowTarget? target = null,
        int maxAttempts = 1, double timeout = 300, WorkflowFailureBehavior onFailure = WorkflowFailureBehavior.Stop, string failureFlowId = "",
        bool allowAgentRecovery = false) =>
        new(id, id, WorkflowStepKind.Action, new MacroAction(type, 1, 2, text, 0, 1), target,
            maxAttempts: maxAttempts, timeoutSeconds: timeout, onFailure: onFailure, failureFlowId: failureFlowId, allowAgentRecovery: allowAgentRecovery);

    /// <summary>
    /// The first flow passed becomes the entry flow, so at least one flow is required or flows[0]
    /// throws.
    /// </summary>
    private static WorkflowPackage Package(IReadOnlyList<WorkflowVariable> variables, params WorkflowFlow[] flows) =>
        new(new WorkflowDefinition("wf", flows[0].Id, flows, variables));

    /// <summary>
    /// Reports are appended synchronously on the calling thread. Unlike System.Progress&lt;T&gt;,
    /// which posts to a captured context, this means counts are complete once ExecuteAsync returns.
    /// </summary>
    private sealed class Progress : IProgress<WorkflowExecutionProgress>
    {
        public List<WorkflowExecutionProgress> Reports { get; } = [];
        public void Report(WorkflowExecutionProgress value) => Reports.Add(value);
    }

    /// <summary>
    /// Returns the same canned result for every request and records each request. Tests can then
    /// check whether the engine reached the agent at all and what it sent.
    /// </summary>
    private sealed class Agent(WorkflowAgentResult result) : IWorkflowAgentExecutor
    {
        public List<WorkflowAgentRequest> Requests { get; } = [];

        public Task<WorkflowAgentResult> ExecuteAsync(WorkflowAgentRequest request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// A caller-supplied recorder is reused so its custom behaviour applies. Options default to a
    /// plain WorkflowExecutionOptions and no cancellation token is used.
    /// </summary>
    private static async Task<(WorkflowExecutionResult Result, RecordingInputActionExecutor Input, Progress Progress)> Run(
        WorkflowPackage package, WorkflowExecutionOptions? options = null, RecordingInputActionExecutor? input = null, IWorkflowAgentExecutor? agent = null)
    {
        input ??= new RecordingInputActionExecutor();
        var progress = new Progress();
        // Without an agent the disabled executor is used, which the agent test relies on for its
        // "not configured" failure.
        var engine = new WorkflowExecutionService(new InputWorkflowActionExecutor(input), new CoordinateTargetResolver(), agent ?? new DisabledWorkflowAgentExecutor());
        return (await engine.ExecuteAsync(package, options ?? new WorkflowExecutionOptions(), progress, default), input, progress);
    }

    [Fact]
    public async Task Runs_variables_targets_conditions_loops_and_subflows_as_native_input()
    {
        // Trace: greeting becomes "hi Bo" because the override replaces Ann. The typed text
        // expands to "hi Bo s3cret" at 50,60, since the coordinates target replaces (1,2). The
        // StartsWith test picks the then-branch Click, the loop types 1, 2 and 3 into i, and
        // RunFlow enters sub for KeyDown A.
        var package = Package(
            [new WorkflowVariable("name", "Ann"), new WorkflowVariable("greeting"), new WorkflowVariable("i"), new WorkflowVariable("token", "s3cret", IsSecret: true)],
            new WorkflowFlow("main", "Main",
            [
                new WorkflowStep("set", "set", WorkflowStepKind.SetVariable, variableName: "greeting", value: "hi ${name}"),
                Action("type", MacroActionType.TypeText, "${greeting} ${token}", new WorkflowTarget(WorkflowTargetStrategy.Coordinates, X: 50, Y: 60)),
                new WorkflowStep("if", "if", WorkflowStepKind.If, condition: new WorkflowCondition("greeting", WorkflowConditionOperator.StartsWith, "hi"),
                    thenSteps: [Action("then", MacroActionType.Click)], elseSteps: [Action("else", MacroActionType.RightClick)]),
                new WorkflowStep("loop", "loop", WorkflowStepKind.Loop, variableName: "i", maxIterations: 3, body: [Action("count", MacroActionType.TypeText, "${i}")]),
                new WorkflowStep("sub", "sub", WorkflowStepKind.RunFlow, flowId: "sub"),
            ]),
            new WorkflowFlow("sub", "Sub", [Action("key", MacroActionType.KeyDown, "A")]));

        var (result, input, progress) = await Run(package, new WorkflowExecutionOptions(VariableOverrides: new Dictionary<string, string> { ["name"] = "Bo" }));

        Assert.Equal(WorkflowExecutionStatus.Completed, result.Status);
        // The double space after Click comes from its empty text.
        Assert.Equal(
            ["TypeText hi Bo s3cret 50,60", "Click  1,2", "TypeText 1 1,2", "TypeText 2 1,2", "TypeText 3 1,2", "KeyDown A 1,2"],
            input.Performed.Select(p => $"{p.Action.Type} {p.Action.Text} {p.Action.X},{p.Action.Y}"));
        // 10 = set, type, if, then, loop, three loop bodies, sub and key; the skipped else-branch
        // is not counted.
        Assert.Equal(10, result.ExecutedSteps);
        // The result masks the secret even though the typed text above carried the real value.
        Assert.Equal("[REDACTED]", result.Variables["token"]);
        // After the loop, i keeps the last iteration's value.
        Assert.Equal("3", result.Variables["i"]);
        // 20 is twice the ten executed steps.
        Assert.Equal(20, progress.Reports.Count);
    }

    [Fact]
    public async Task Conditions_compare_text_exactly_and_numbers_invariantly()
    {
        // Builds a single If with one then-Click and no else, so whether a click was performed
        // tells whether the condition held.
        async Task<bool> Check(string value, WorkflowConditionOperator op, string comparison)
        {
            var package = Package([new WorkflowVariable("v", value)], new WorkflowFlow("main", "Main",
                [new WorkflowStep("if", "if", WorkflowStepKind.If, condition: new WorkflowCondition("v", op, comparison), thenSteps: [Action("yes", MacroActionType.Click)])]));
            var (result, input, _) = await Run(package);
            Assert.Equal(WorkflowExecutionStatus.Completed, result.Status);
            return input.Performed.Count == 1;
        }

        // Lexically "10" sorts before "9.5", so true here shows a numeric comparison; the dot
        // parses as the decimal separator.
        Assert.True(await Check("10", WorkflowConditionOperator.GreaterThan, "9.5"));
        Assert.False(await Check("10", WorkflowConditionOperator.LessThanOrEqual, "9.5"));
        // 1.5 and 1.50 differ as text but are equal as numbers.
        Assert.True(await Check("1.5", WorkflowConditionOperator.GreaterThanOrEqual, "1.50"));
        // Equals is case-sensitive, so Abc does not match abc.
        Assert.False(await Check("Abc", WorkflowConditionOperator.Equals, "abc"));
        Assert.True(await Check("Abc", WorkflowConditionOperator.Contains, "bc"));
        Assert.True(await Check("", WorkflowConditionOperator.IsEmpty, ""));
        Assert.False(await Check("x", WorkflowConditionOperator.EndsWith, "y"));

        // A numeric operator on non-numeric text fails the run rather than treating the condition
        // as false.
        var notNumber = Package([new WorkflowVariable("v", "ten")], new WorkflowFlow("main", "Main",
            [new WorkflowStep("if", "if", WorkflowStepKind.If, condition: new WorkflowCondition("v", WorkflowConditionOperator.LessThan, "3"))]));
        Assert.Contains("not a number", (await Run(notNumber)).Result.FailureMessage);
    }

    [Fact]
    public async Task Flow_depth_and_operation_limits_fail_the_run()
    {
        // The flow calls itself without end, so only the depth limit stops it. One RunFlow step
        // runs per level before the next level is refused, giving 4 executed steps.
        var recursive = Package([], new WorkflowFlow("main", "Main", [new WorkflowStep("again", "again", WorkflowStepKind.RunFlow, flowId: "main")]));
        var (deep, _, _) = await Run(recursive, new WorkflowExecutionOptions(MaximumFlowDepth: 4));
        Assert.Equal(WorkflowExecutionStatus.Failed, deep.Status);
        Assert.Contains("4 levels", deep.FailureMessage);
        Assert.Equal(4, deep.ExecutedSteps);

        // A budget of 5 operations stops a loop meant to run 100 times after only 4 clicks.
        var looping = Package([], new WorkflowFlow("main", "Main",
            [new WorkflowStep("loop", "loop", WorkflowStepKind.Loop, maxIterations: 100, body: [Action("a", MacroActionType.Click)])]));
        var (limited, input, _) = await Run(looping, new WorkflowExecutionOptions(MaximumOperations: 5));
        Assert.Equal(WorkflowExecutionStatus.Failed, limited.Status);
        Assert.Equal(4, input.Performed.Count);
    }

    [Fact]
    public async Task Failed_attempts_retry_then_follow_their_failure_behaviour()
    {
        var failures = 0;
        // "flaky" throws on its first two calls and succeeds on the third, "broken" always throws
        // and "slow" outlasts a short timeout. Only calls that return normally show up in
        // Performed.
        var input = new RecordingInputActionExecutor(async (action, _) =>
        {
            if (action.Text == "flaky" && failures++ < 2)
                throw new InvalidOperationException("not yet");
            if (action.Text == "broken")
                throw new InvalidOperationException("broken");
            if (action.Text == "slow")
                await Task.Delay(TimeSpan.FromSeconds(1));
        });
        // Trace: flaky passes on attempt 3 after two retries. Skip fails but Continue moves on.
        // Recover times out after 0.1 s and runs cleanup, which types "clean", and the run goes
        // on. Stop fails both attempts with Stop, ending the run before "never".
        var package = Package([], new WorkflowFlow("main", "Main",
        [
            Action("flaky", MacroActionType.TypeText, "flaky", maxAttempts: 3),
            Action("skip", MacroActionType.TypeText, "broken", onFailure: WorkflowFailureBehavior.Continue),
            Action("recover", MacroActionType.TypeText, "slow", timeout: 0.1, onFailure: WorkflowFailureBehavior.RunFlow, failureFlowId: "cleanup",
                allowAgentRecovery: true),
            Action("stop", MacroActionType.TypeText, "broken", maxAttempts: 2),
            Action("never", MacroActionType.TypeText, "never"),
        ]), new WorkflowFlow("cleanup", "Cleanup", [Action("clean", MacroActionType.TypeText, "clean")]));

        var (result, _, progress) = await Run(package, input: input);

        Assert.Equal(WorkflowExecutionStatus.Failed, result.Status);
        Assert.Equal("Step 'stop' failed: broken", result.FailureMessage);
        Assert.Equal(["flaky", "clean"], input.Performed.Select(p => p.Action.Text));
        Assert.Equal(2, progress.Reports.Count(r => r.StepId == "flaky" && r.Status == WorkflowStepExecutionStatus.Retrying));
        Assert.Contains(progress.Reports, r => r.StepId == "skip" && r.Status == WorkflowStepExecutionStatus.Continued);
        Assert.Contains(progress.Reports, r => r.StepId == "recover" && r.Detail.Contains("timed out"));
        // The failure report carries the final attempt number, not the first.
        Assert.Equal(2, progress.Reports.Single(r => r.StepId == "stop" && r.Status == WorkflowStepExecutionStatus.Failed).Attempt);
    }

    [Fact]
    public async Task Agent_steps_get_redacted_requests_and_unattended_runs_need_both_opt_ins()
    {
        // The agent step opts in to unattended use and its goal embeds the secret token. The
        // canned result sets answer, which should flow back into the run's variables.
        var package = Package([new WorkflowVariable("token", "s3cret", IsSecret: true), new WorkflowVariable("answer")], new WorkflowFlow("main", "Main",
            [new WorkflowStep("agent", "agent", WorkflowStepKind.Agent, agentGoal: "Log in with ${token}", allowUnattendedAgent: true)]));
        var agent = new Agent(new WorkflowAgentResult(WorkflowAgentDecision.Completed, new Dictionary<string, string> { ["answer"] = "42" }));

        var (attended, _, _) = await Run(package, agent: agent);
        Assert.Equal(WorkflowExecutionStatus.Completed, attended.Status);
        Assert.Equal("42", attended.Variables["answer"]);
        var request = Assert.Single(agent.Requests);
        // The goal and the variable map sent to the agent carry the redacted form, never the
        // secret, and default options mark the run attended.
        Assert.Equal(("Log in with [REDACTED]", "[REDACTED]", true), (request.Goal, request.Variables["token"], request.Attended));

        // The step's own opt-in is not enough when unattended; the request count staying at one
        // shows the agent was never called. Adding the options opt-in lets it complete.
        var (refused, _, _) = await Run(package, new WorkflowExecutionOptions(Attended: false), agent: agent);
        Assert.Equal(WorkflowExecutionStatus.Failed, refused.Status);
        Assert.Single(agent.Requests);
        Assert.Equal(WorkflowExecutionStatus.Completed, (await Run(package, new WorkflowExecutionOptions(Attended: false, AllowUnattendedAgent: true), agent: agent)).Result.Status);

        // With no agent supplied, Run falls back to the disabled executor.
        Assert.Contains("not configured", (await Run(package)).Result.FailureMessage);
    }

    [Fact]
    public async Task Cancellation_gives_cancelled()
    {
        // The first click cancels the token from inside the input executor. The engine then
        // reports Cancelled with one executed step instead of throwing, and b never runs; null
        // progress is accepted.
        using var cancellation = new CancellationTokenSource();
        var input = new RecordingInputActionExecutor((_, _) => { cancellation.Cancel(); return Task.CompletedTask; });
        var engine = new WorkflowExecutionService(new InputWorkflowActionExecutor(input), new CoordinateTargetResolver(), new DisabledWorkflowAgentExecutor());
        var package = Package([], new WorkflowFlow("main", "Main", [Action("a", MacroActionType.Click), Action("b", MacroActionType.Click)]));

        var result = await engine.ExecuteAsync(package, new WorkflowExecutionOptions(), null, cancellation.Token);

        Assert.Equal((WorkflowExecutionStatus.Cancelled, 1), (result.Status, result.ExecutedSteps));
    }
}
