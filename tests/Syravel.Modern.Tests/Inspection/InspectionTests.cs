/*
 * Checks that the content inspector turns a macro script and a workflow package into findings,
 * written here as code@location strings in a fixed order. Script findings are located by action
 * index, and one action can raise several codes. Package findings are located by paths built from
 * variable, flow and nested step ids.
 */
using Syravel.Modern.Application.Inspection;
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Tests.Inspection;

public sealed class InspectionTests
{
    [Fact]
    public void Inspector_flags_risky_text_repeat_agent_and_secret_content()
    {
        var inspector = new AutomationContentInspector();
        // Going by the expected findings, the command action is risky, the text action's repeat of
        // 101 counts as high and the click's repeat of 0 is flagged.
        var script = new MacroScript("s",
        [
            new MacroAction(MacroActionType.Command, 0, 0, "del *", 0, 1),
            new MacroAction(MacroActionType.TypeText, 0, 0, "x", 0, 101),
            new MacroAction(MacroActionType.Click, 0, 0, "", 0, 0),
        ], 2, null);

        var scriptFindings = inspector.Inspect(script);
        Assert.Equal(
            ["risky-action@action[0]", "text-output@action[1]", "high-repeat@action[1]", "zero-repeat@action[2]"],
            scriptFindings.Findings.Select(finding => $"{finding.Code}@{finding.Location}"));
        Assert.True(scriptFindings.HasHighRiskFindings);

        var package = new WorkflowPackage(new WorkflowDefinition("w", "main",
            [new WorkflowFlow("main", "Main",
            [
                new WorkflowStep("loop", "loop", WorkflowStepKind.Loop, body:
                [
                    new WorkflowStep("agent", "agent", WorkflowStepKind.Agent, agentGoal: "g", allowUnattendedAgent: true),
                    new WorkflowStep("click", "click", WorkflowStepKind.Action, new MacroAction(MacroActionType.Click, 0, 0, "", 0, 1), allowAgentRecovery: true),
                ]),
            ])],
            [new WorkflowVariable("pin", "1234", IsSecret: true)]));

        var workflowFindings = inspector.Inspect(package);
        // Only the click in the loop body counts as an action; the loop step itself is in neither
        // count.
        Assert.Equal((1, 1), (workflowFindings.ActionCount, workflowFindings.AgentStepCount));
        Assert.Equal(
            ["secret-default@variable:pin", "agent-step@flow:main/step:loop/body/step:agent", "unattended-agent@flow:main/step:loop/body/step:agent", "agent-recovery@flow:main/step:loop/body/step:click"],
            workflowFindings.Findings.Select(finding => $"{finding.Code}@{finding.Location}"));
    }
}
