/*
 * Converts between flat macro scripts and workflow definitions. Import wraps every repeating
 * action in one "main" flow and records the script's schema version in metadata. Export accepts
 * only that same plain shape and rebuilds the script, using the recorded version so a round trip
 * keeps its schema. CreatePreview flattens any workflow without checking its shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Syravel.Modern.Application.Scripting;
using Syravel.Modern.Domain;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Workflows;

/// <summary>
/// Exact two-way bridge between the legacy flat macro contract and the new
/// single-flow no-target macro workflow subset.
/// </summary>
public sealed class MacroScriptWorkflowAdapter
{
    /// <summary>
    /// Metadata key that carries the source schema version from Import to Export. Export removes it
    /// from the script's metadata.
    /// </summary>
    private const string SourceSchemaMetadataKey = "compatibility.macroSchemaVersion";

    public WorkflowDefinition Import(MacroScript script)
    {
        ArgumentNullException.ThrowIfNull(script);
        // Actions with a repeat count of zero or less are dropped before numbering. The IDs stay
        // sequential over the kept actions: "action-0001", "action-0002" and so on.
        var steps = script.Actions.Where(action => action.RepeatCount > 0)
            .Select((action, index) => new WorkflowStep(
                $"action-{index + 1:D4}",
                MacroActionCatalog.Get(action.Type).DisplayName,
                WorkflowStepKind.Action,
                action))
            .ToList();
        // A case-insensitive copy of the script's metadata. The schema entry overwrites any key of
        // the same name that differs only in case.
        var metadata = new Dictionary<string, string>(script.Metadata, StringComparer.OrdinalIgnoreCase)
        {
            [SourceSchemaMetadataKey] = script.SchemaVersion.ToString(CultureInfo.InvariantCulture)
        };
        // Entry flow ID "main" matches the single flow, which is the shape Export requires.
        return new WorkflowDefinition(script.Name, "main",
            [new WorkflowFlow("main", "Main", steps)], null, metadata);
    }

    public MacroScript Export(WorkflowDefinition workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // Exactly one flow is allowed, and its ID must match the entry flow ID, ignoring case.
        if (workflow.Flows.Count != 1 || !workflow.Flows[0].Id.Equals(
            workflow.EntryFlowId, StringComparison.OrdinalIgnoreCase))
            throw new ScriptFormatException("Legacy macro export supports only a single entry flow.");
        var actions = new List<MacroAction>();
        foreach (var step in workflow.Flows[0].Steps)
        {
            // Only a bare action step round-trips. It must have no target, exactly one attempt,
            // stop on failure and no agent recovery. Any other step makes the whole export fail.
            if (step.Kind != WorkflowStepKind.Action || step.Action is null || step.Target is not null ||
                step.MaxAttempts != 1 || step.OnFailure != WorkflowFailureBehavior.Stop || step.AllowAgentRecovery)
                throw new ScriptFormatException(
                    $"Workflow step '{step.Name}' cannot be represented by the flat macro format.");
            actions.Add(step.Action);
        }
        // Focus-window actions need the current schema version. Scripts without them are written
        // at the previous version.
        var schema = actions.Any(action => action.Type is
            MacroActionType.FocusNextWindow or MacroActionType.FocusPreviousWindow or
            MacroActionType.FocusWindow) ? MacroScript.CurrentSchemaVersion
            : MacroScript.PreviousSchemaVersion;
        // A recorded source version in the supported range can raise the schema but never lower
        // it. A script imported at the current version with no focus actions is still exported at
        // the current version.
        if (workflow.Metadata.TryGetValue(SourceSchemaMetadataKey, out var sourceSchema) &&
            int.TryParse(sourceSchema, NumberStyles.Integer, CultureInfo.InvariantCulture, out var originalSchema) &&
            originalSchema is >= MacroScript.PreviousSchemaVersion and <= MacroScript.CurrentSchemaVersion)
            schema = Math.Max(schema, originalSchema);

        // The rebuilt metadata drops the internal schema key, so it does not leak into the script.
        var metadata = workflow.Metadata
            .Where(pair => !pair.Key.Equals(SourceSchemaMetadataKey, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        return new MacroScript(workflow.Name, actions, schema, metadata);
    }

    /// <summary>Read-only flat projection; identity and graph structure are deliberately not exported.</summary>
    public MacroScript CreatePreview(WorkflowDefinition workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // Walks every flow in order. Nested steps are included, and failure, target and attempt
        // settings are ignored.
        var actions = workflow.Flows.SelectMany(flow => FlattenActions(flow.Steps)).ToList();
        return new MacroScript(workflow.Name, actions,
            actions.Any(action => action.Type is MacroActionType.FocusNextWindow or MacroActionType.FocusPreviousWindow or MacroActionType.FocusWindow)
                ? MacroScript.CurrentSchemaVersion : MacroScript.PreviousSchemaVersion,
            workflow.Metadata);
    }

    /// <summary>
    /// Walks the steps depth-first. Each step yields its own action, then the actions in its then,
    /// else and body branches, in that order.
    /// </summary>
    private static IEnumerable<MacroAction> FlattenActions(IEnumerable<WorkflowStep> steps)
    {
        foreach (var step in steps)
        {
            if (step.Kind == WorkflowStepKind.Action && step.Action is not null) yield return step.Action;
            foreach (var action in FlattenActions(step.ThenSteps)) yield return action;
            foreach (var action in FlattenActions(step.ElseSteps)) yield return action;
            foreach (var action in FlattenActions(step.Body)) yield return action;
        }
    }
}
