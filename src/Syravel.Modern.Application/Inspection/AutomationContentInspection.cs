/*
 * Scans a macro script or a workflow package and collects findings about content worth a look
 * before replay: destructive or text-sending actions, unusual repeat counts, AI agent steps and
 * agent permissions, and secret variables with stored defaults. Both Inspect overloads build one
 * findings list and pass it down. Actions go through InspectAction, and workflow steps are walked
 * recursively by InspectSteps, which also counts actions and agent steps through ref parameters.
 * Each finding records a short code, a severity and a path-like location such as
 * flow:{id}/step:{id}/then/step:{id}.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Inspection;

public enum AutomationContentFindingSeverity
{
    Notice,
    Warning,
    HighRisk
}

public sealed record AutomationContentFinding(
    string Code,
    AutomationContentFindingSeverity Severity,
    string Location,
    string Summary);

public sealed record AutomationContentInspection(
    int ActionCount,
    int AgentStepCount,
    IReadOnlyList<AutomationContentFinding> Findings)
{
    /// <summary>
    /// True when at least one finding is HighRisk, and false for an empty list.
    /// </summary>
    public bool HasHighRiskFindings => Findings.Any(finding =>
        finding.Severity == AutomationContentFindingSeverity.HighRisk);
}

public sealed class AutomationContentInspector
{
    /// <summary>
    /// Scripts have no agent steps, so the agent count is always zero. Locations are action[0],
    /// action[1] and so on, by list position.
    /// </summary>
    public AutomationContentInspection Inspect(MacroScript script)
    {
        ArgumentNullException.ThrowIfNull(script);

        var findings = new List<AutomationContentFinding>();
        for (var index = 0; index < script.Actions.Count; index++)
        {
            InspectAction(script.Actions[index], $"action[{index}]", findings);
        }

        return new AutomationContentInspection(script.Actions.Count, 0, findings);
    }

    public AutomationContentInspection Inspect(WorkflowPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        var findings = new List<AutomationContentFinding>();
        // Only secrets that actually hold a default are flagged; a secret with a null or empty
        // default yields nothing.
        foreach (var variable in package.Workflow.Variables.Where(variable =>
                     variable.IsSecret && !string.IsNullOrEmpty(variable.DefaultValue)))
        {
            findings.Add(new AutomationContentFinding(
                "secret-default",
                AutomationContentFindingSeverity.Warning,
                $"variable:{variable.Name}",
                "A secret variable contains a stored default value."));
        }

        // These counts accumulate across all flows through the ref parameters of InspectSteps,
        // including steps nested in branches and bodies.
        var actionCount = 0;
        var agentStepCount = 0;
        foreach (var flow in package.Workflow.Flows)
        {
            InspectSteps(flow.Steps, $"flow:{flow.Id}", findings, ref actionCount, ref agentStepCount);
        }

        return new AutomationContentInspection(actionCount, agentStepCount, findings);
    }

    /// <summary>
    /// Depth-first walk: each step is checked, then its Then, Else and Body children in that order,
    /// with the location extended by /then, /else or /body. One step can add several findings; an
    /// agent step that also allows unattended operation gives both agent-step and unattended-agent.
    /// actionCount counts only steps that carry an Action.
    /// </summary>
    private static void InspectSteps(
        IEnumerable<WorkflowStep> steps,
        string parentLocation,
        List<AutomationContentFinding> findings,
        ref int actionCount,
        ref int agentStepCount)
    {
        foreach (var step in steps)
        {
            var location = $"{parentLocation}/step:{step.Id}";
            if (step.Action is not null)
            {
                actionCount++;
                InspectAction(step.Action, location, findings);
            }

            if (step.Kind == WorkflowStepKind.Agent)
            {
                agentStepCount++;
                findings.Add(new AutomationContentFinding(
                    "agent-step",
                    AutomationContentFindingSeverity.HighRisk,
                    location,
                    "An AI agent step can observe and act on the desktop."));
            }

            if (step.AllowAgentRecovery)
            {
                findings.Add(new AutomationContentFinding(
                    "agent-recovery",
                    AutomationContentFindingSeverity.Warning,
                    location,
                    "The step permits AI-assisted recovery after a failure."));
            }

            if (step.AllowUnattendedAgent)
            {
                findings.Add(new AutomationContentFinding(
                    "unattended-agent",
                    AutomationContentFindingSeverity.HighRisk,
                    location,
                    "The step authorizes unattended AI operation when globally enabled."));
            }

            InspectSteps(step.ThenSteps, $"{location}/then", findings, ref actionCount, ref agentStepCount);
            InspectSteps(step.ElseSteps, $"{location}/else", findings, ref actionCount, ref agentStepCount);
            InspectSteps(step.Body, $"{location}/body", findings, ref actionCount, ref agentStepCount);
        }
    }

    /// <summary>
    /// Severity comes from the catalog descriptor for the action type: Destructive becomes
    /// HighRisk, Moderate becomes Warning, and any other level adds nothing. The repeat check runs
    /// independently, so one action can yield two findings.
    /// </summary>
    private static void InspectAction(
        MacroAction action,
        string location,
        List<AutomationContentFinding> findings)
    {
        var descriptor = MacroActionCatalog.Get(action.Type);
        if (descriptor.RiskLevel == MacroActionRiskLevel.Risky)
        {
            findings.Add(new AutomationContentFinding(
                "risky-action",
                AutomationContentFindingSeverity.HighRisk,
                location,
                $"The action can run {descriptor.DisplayName.ToLowerInvariant()} operations."));
        }
        else if (descriptor.RiskLevel == MacroActionRiskLevel.Medium)
        {
            findings.Add(new AutomationContentFinding(
                "text-output",
                AutomationContentFindingSeverity.Warning,
                location,
                $"The action can send or replace text using {descriptor.DisplayName}."));
        }

        // A repeat count of 0 or less gives a Notice, 1 to 100 gives nothing, and 101 or more
        // gives a Warning; for example, 250 produces "The action repeats 250 times."
        if (action.RepeatCount <= 0)
        {
            findings.Add(new AutomationContentFinding(
                "zero-repeat",
                AutomationContentFindingSeverity.Notice,
                location,
                "The action is a legacy no-op because its repeat count is not positive."));
        }
        else if (action.RepeatCount > 100)
        {
            findings.Add(new AutomationContentFinding(
                "high-repeat",
                AutomationContentFindingSeverity.Warning,
                location,
                $"The action repeats {action.RepeatCount} times."));
        }
    }
}
