using Syravel.Modern.Application.Ai;
using Syravel.Modern.Application.Approvals;
using Syravel.Modern.Domain;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Tests.Ai;

public sealed class AiPlanningTests(OpenAiStandIn standIn) : IClassFixture<OpenAiStandIn>
{
    /// <summary>
    /// Its one variable is secret, and its value is checked below to stay out of the text sent to
    /// the model.
    /// </summary>
    private static readonly WorkflowDefinition Workflow = new("wf", "main", [new WorkflowFlow("main", "Main", [])],
        [new WorkflowVariable("password", "hunter2", IsSecret: true)]);

    private sealed class KeyProvider(string? key) : IAiApiKeyProvider
    {
        public Task<string?> GetApiKeyAsync(CancellationToken cancellationToken) => Task.FromResult(key);
    }

    /// <summary>
    /// Records each request so the tests can inspect what the provider built, whatever then happens
    /// to the reply.
    /// </summary>
    private sealed class FakeClient(string reply) : IOpenAiResponseTextClient
    {
        public List<OpenAiResponseTextRequest> Requests { get; } = [];

        public Task<string> CreateAsync(OpenAiResponseTextRequest request, string apiKey, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(reply);
        }
    }

    [Fact]
    public async Task Goal_becomes_a_checked_plan_and_script_through_the_sdk_client()
    {
        // EnvironmentAiApiKeyProvider reads its key from this variable, which is set for the whole
        // process and never cleared.
        Environment.SetEnvironmentVariable(EnvironmentAiApiKeyProvider.VariableName, "sk-test-key-for-stand-in");
        var service = new AiPlanningService(new AiPlanningOptions(true, "gpt-test"), new EnvironmentAiApiKeyProvider(),
            new OpenAiRunPlanProvider(new OpenAiSdkResponseTextClient(standIn.Endpoint)));

        var plan = await service.CreatePlanAsync("type hello into notepad", default);
        var script = new AiPlanScriptFactory().CreateScript(plan);
        var approval = AiPlanApprovalSummary.FromPlan(plan, new DefaultAiApprovalPolicy());

        Assert.Equal("type hello into notepad", plan.Title);
        Assert.Equal(new MacroAction(MacroActionType.TypeText, 0, 0, "hello", 0.1, 1), Assert.Single(script.Actions));
        Assert.Equal("ai", script.Metadata["createdBy"]);
        Assert.False(approval.RequiresRiskyStepConfirmation);
    }

    [Fact]
    public async Task Goal_and_context_become_workflow_steps_through_the_sdk_client()
    {
        var service = new AiWorkflowPlanningService(new AiPlanningOptions(true), new KeyProvider("key"),
            new OpenAiWorkflowPlanProvider(new OpenAiSdkResponseTextClient(standIn.Endpoint)));
        // The parsed arguments go in with the goal, the workflow and a screen observation; only
        // the resulting single step and its reason are checked.
        var arguments = new AiWorkflowArgumentParser().Parse("customer=ACME\n# note");

        var plan = await service.CreatePlanAsync("type hello into notepad", Workflow, "", arguments,
            new Syravel.Modern.Application.Workflows.DesktopAgentObservation([137, 80, 78, 71], 0, 0, 10, 10, 10, 10), default);

        var step = Assert.Single(plan.Steps);
        Assert.Equal((WorkflowStepKind.Action, "hello"), (step.Kind, step.Action!.Text));
        // Reasons are keyed by step id.
        Assert.StartsWith("Types the text", plan.Reasons[step.Id]);
    }

    [Fact]
    public async Task Sdk_client_reports_service_refusals()
    {
        var client = new OpenAiSdkResponseTextClient(standIn.Endpoint);
        var request = new OpenAiResponseTextRequest("m", "i", "Goal: anything", "other_schema", "{\"type\":\"object\"}");

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.CreateAsync(request, "key", default));

        Assert.Contains("400", refused.Message);
        await Assert.ThrowsAsync<ArgumentException>(() => client.CreateAsync(request, " ", default));
    }

    [Fact]
    public async Task Providers_send_the_request_and_refuse_what_the_parsers_refuse()
    {
        var script = new MacroScript("current", [new MacroAction(MacroActionType.Click, 1, 2, "", 0, 1)], 2, null);
        // The reply holds a Command action, which the plan marks as a risky step needing approval.
        var runClient = new FakeClient("""{"title":"t","actions":[{"type":"Command","x":0,"y":0,"text":"dir","delaySeconds":1,"repeatCount":1,"reason":"list"}]}""");
        var plan = await new OpenAiRunPlanProvider(runClient).CreatePlanAsync(new AiPlanRequest("g", "m", script), "key", default);
        Assert.Equal(AiApprovalRequirement.RiskyStep, plan.Actions[0].ApprovalRequirement);
        // The current script is sent as JSON text, so its Click action appears quoted in the
        // input.
        Assert.Contains("\"Click\"", runClient.Requests[0].Input);
        Assert.Equal(OpenAiRunPlanProvider.SchemaName, runClient.Requests[0].SchemaName);

        // This reply has a title but no steps, so parsing fails, but the request was recorded
        // first, which lets the checks below inspect it.
        var workflowClient = new FakeClient("{\"title\":\"t\"}");
        var png = new byte[] { 1, 2, 3 };
        var request = new AiWorkflowBuildRequest("g", "m", Workflow, "main", new Dictionary<string, string> { ["city"] = "Oslo" },
            new Syravel.Modern.Application.Workflows.DesktopAgentObservation(png, 0, 0, 10, 10, 10, 10));
        await Assert.ThrowsAsync<ArgumentException>(() => new OpenAiWorkflowPlanProvider(workflowClient).CreatePlanAsync(request, "key", default));
        // Secret values stay out of the input, plain arguments go in as name=value, and the
        // screenshot array is passed on as the same instance.
        Assert.DoesNotContain("hunter2", workflowClient.Requests[0].Input);
        Assert.Contains("city=Oslo", workflowClient.Requests[0].Input);
        Assert.Same(png, workflowClient.Requests[0].ScreenshotPng);

        // With no key from the provider, planning fails with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new AiPlanningService(new AiPlanningOptions(true), new KeyProvider(null),
            new OpenAiRunPlanProvider(runClient)).CreatePlanAsync("goal", default));
    }

    [Fact]
    public void Workflow_plan_parser_checks_json_limits_secrets_and_nesting()
    {
        var parser = new AiWorkflowPlanParser();
        // Builds one step as JSON. In a $$ raw string, {{...}} interpolates and single braces stay
        // literal, so then and body can take nested step text.
        static string Step(string kind, string action = "null", string condition = "null", string then = "", string body = "", int iterations = 1, string reason = "why") =>
            $$"""{"name":"s","kind":"{{kind}}","action":{{action}},"variableName":"","value":"","condition":{{condition}},"thenSteps":[{{then}}],"elseSteps":[],"body":[{{body}}],"flowId":"","maxIterations":{{iterations}},"reason":"{{reason}}"}""";
        static string Plan(string steps, string variables = "[]") => $$"""{"title":"t","summary":"s","variables":{{variables}},"steps":[{{steps}}]}""";
        var typeAction = """{"type":"TypeText","x":0,"y":0,"text":"hi","delaySeconds":0.5,"repeatCount":1}""";
        var condition = """{"variableName":"v","operator":"Equals","comparisonValue":"1"}""";

        // An If step holds one Action step. Both count as operations and each gets a reason,
        // giving 2 and 2.
        var nested = parser.Parse(Plan(Step("If", condition: condition, then: Step("Action", typeAction)), """[{"name":"v","defaultValue":"1"}]"""));
        var ifStep = Assert.Single(nested.Steps);
        Assert.Equal("hi", Assert.Single(ifStep.ThenSteps).Action!.Text);
        Assert.Equal(2, nested.OperationCount);
        Assert.Equal(2, nested.Reasons.Count);

        // Each case below is expected to be refused: broken JSON, no steps, an Action step with a
        // null action, a zero delay, 5000 loop iterations, a reason holding text shaped like a key
        // assignment, a variable named like a password, and 201 steps.
        Assert.Throws<ArgumentException>(() => parser.Parse("{not json"));
        Assert.Throws<ArgumentException>(() => parser.Parse(Plan("")));
        Assert.Throws<ArgumentException>(() => parser.Parse(Plan(Step("Action"))));
        Assert.Throws<ArgumentException>(() => parser.Parse(Plan(Step("Action", typeAction.Replace("0.5", "0")))));
        Assert.Throws<ArgumentException>(() => parser.Parse(Plan(Step("Loop", iterations: 5000))));
        Assert.Throws<ArgumentException>(() => parser.Parse(Plan(Step("SetVariable", reason: "uses API_KEY=abc123"))));
        Assert.Throws<ArgumentException>(() => parser.Parse(Plan(Step("SetVariable"), """[{"name":"db.password","defaultValue":""}]""")));
        Assert.Throws<ArgumentException>(() => parser.Parse(Plan(string.Join(",", Enumerable.Repeat(Step("SetVariable"), 201)))));
        // Eight Loop levels around a SetVariable step make nine levels of nesting, which is
        // expected to be too deep.
        var tooDeep = Step("SetVariable");
        for (var level = 0; level < 8; level++)
            tooDeep = Step("Loop", body: tooDeep);
        Assert.Throws<ArgumentException>(() => parser.Parse(Plan(tooDeep)));
    }
}
