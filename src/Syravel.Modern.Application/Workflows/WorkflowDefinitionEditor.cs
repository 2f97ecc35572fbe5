/*
 * Applies structural edits to a workflow definition and returns a new WorkflowDefinition each
 * time; the input's flow and step lists are read but not changed. Every flow or step edit ends in
 * Rebuild, which keeps the name, entry flow, variables, metadata and schema version and swaps only
 * the flow list. Flow edits go through ReplaceFlow, which matches ids case-insensitively. Step
 * edits walk each flow's step tree recursively through ThenSteps, ElseSteps and Body with
 * Transform, Remove or Move, and a shared found flag records whether any step matched. Nested
 * appends first locate the parent with FindStep, build a modified copy and hand it to ReplaceStep.
 */
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Workflows;

/// <summary>
/// Pure structured edit operations exposing a stable workflow-editing surface.
/// </summary>
public sealed class WorkflowDefinitionEditor
{
  /// <summary>
  /// Inserts one or more steps at a structured insertion point, either into a top-level flow
  /// or into the nested container of a parent step.
  /// </summary>
  public WorkflowDefinition InsertSteps(
    WorkflowDefinition workflow,
    WorkflowInsertionPoint insertionPoint,
    IReadOnlyList<WorkflowStep> steps)
  {
    // A nested insertion needs both a parent step id and a container; if either is null the steps
    // go to the top-level flow named by FlowId. In both cases they are appended at the end rather
    // than at a position.
    ArgumentNullException.ThrowIfNull(insertionPoint);

    if (insertionPoint.ParentStepId is { } parentStepId
      && insertionPoint.Container is { } container)
    {
      return AppendNestedSteps(workflow, parentStepId, container, steps);
    }

    return AppendSteps(workflow, insertionPoint.FlowId, steps);
  }

  /// <summary>
  /// Adds a new flow to a definition.
  /// </summary>
  public WorkflowDefinition AddFlow(WorkflowDefinition workflow, WorkflowFlow flow)
  {
    ArgumentNullException.ThrowIfNull(workflow);
    ArgumentNullException.ThrowIfNull(flow);

    // The flow is appended last without checking existing ids; ReplaceFlow edits every flow whose
    // id matches.
    return Rebuild(workflow, [.. workflow.Flows, flow]);
  }

  /// <summary>
  /// Removes a non-entry flow from a definition.
  /// </summary>
  public WorkflowDefinition RemoveFlow(WorkflowDefinition workflow, string flowId)
  {
    ArgumentNullException.ThrowIfNull(workflow);

    // The comparison is case-insensitive, so 'Main' protects an entry flow with id 'main'. An id
    // that matches no flow yields an unchanged flow list rather than an error.
    if (workflow.EntryFlowId.Equals(flowId, StringComparison.OrdinalIgnoreCase))
    {
      throw new InvalidOperationException("The entry flow cannot be removed.");
    }

    return Rebuild(workflow, [.. workflow.Flows.Where(flow => !flow.Id.Equals(flowId, StringComparison.OrdinalIgnoreCase))]);
  }

  /// <summary>
  /// Appends a step to a top-level workflow flow.
  /// </summary>
  public WorkflowDefinition AppendStep(WorkflowDefinition workflow, string flowId, WorkflowStep step)
  {
    ArgumentNullException.ThrowIfNull(workflow);
    ArgumentNullException.ThrowIfNull(step);

    return ReplaceFlow(workflow, flowId, flow => new WorkflowFlow(flow.Id, flow.Name, [.. flow.Steps, step]));
  }

  /// <summary>
  /// Appends multiple steps to a top-level workflow flow.
  /// </summary>
  public WorkflowDefinition AppendSteps(WorkflowDefinition workflow, string flowId, IReadOnlyList<WorkflowStep> steps)
  {
    ArgumentNullException.ThrowIfNull(workflow);
    ArgumentNullException.ThrowIfNull(steps);

    // The empty case returns before the flow lookup, so an unknown flowId with no steps returns
    // the same instance instead of throwing.
    if (steps.Count == 0)
    {
      return workflow;
    }

    return ReplaceFlow(workflow, flowId, flow => new WorkflowFlow(flow.Id, flow.Name, [.. flow.Steps, .. steps]));
  }

  /// <summary>
  /// Appends a step to a nested If/ForEach branch or body.
  /// </summary>
  public WorkflowDefinition AppendNestedStep(
    WorkflowDefinition workflow,
    string parentStepId,
    WorkflowStepContainer container,
    WorkflowStep step)
  {
    ArgumentNullException.ThrowIfNull(workflow);
    ArgumentNullException.ThrowIfNull(step);

    // The search is depth-first across flows in order, so when ids repeat, the first match in
    // document order is the parent that gets edited.
    var parent = FindStep(workflow, parentStepId)
      ?? throw new InvalidOperationException($"Workflow step '{parentStepId}' was not found.");

    // Then and Else are valid only on If steps, and Body only on ForEach steps; any other pairing,
    // such as Body on an If, throws. The new step goes at the end of the chosen list.
    var replacement = container switch
    {
      WorkflowStepContainer.Then when parent.Kind == WorkflowStepKind.If => parent with { ThenSteps = [.. parent.ThenSteps, step] },
      WorkflowStepContainer.Else when parent.Kind == WorkflowStepKind.If => parent with { ElseSteps = [.. parent.ElseSteps, step] },
      WorkflowStepContainer.Body when parent.Kind == WorkflowStepKind.Loop => parent with { Body = [.. parent.Body, step] },
      _ => throw new InvalidOperationException("The selected step does not support that child container.")
    };

    // ReplaceStep finds the parent again by id and swaps in the copy, so every step sharing that
    // id receives the same replacement.
    return ReplaceStep(workflow, parentStepId, replacement);
  }

  /// <summary>
  /// Appends multiple steps to a nested If/ForEach branch or body.
  /// </summary>
  public WorkflowDefinition AppendNestedSteps(
    WorkflowDefinition workflow,
    string parentStepId,
    WorkflowStepContainer container,
    IReadOnlyList<WorkflowStep> steps)
  {
    ArgumentNullException.ThrowIfNull(workflow);
    ArgumentNullException.ThrowIfNull(steps);

    // Returning early here means an unknown parent id with no steps does not throw.
    if (steps.Count == 0)
    {
      return workflow;
    }

    var parent = FindStep(workflow, parentStepId)
      ?? throw new InvalidOperationException($"Workflow step '{parentStepId}' was not found.");

    var replacement = container switch
    {
      WorkflowStepContainer.Then when parent.Kind == WorkflowStepKind.If => parent with { ThenSteps = [.. parent.ThenSteps, .. steps] },
      WorkflowStepContainer.Else when parent.Kind == WorkflowStepKind.If => parent with { ElseSteps = [.. parent.ElseSteps, .. steps] },
      WorkflowStepContainer.Body when parent.Kind == WorkflowStepKind.Loop => parent with { Body = [.. parent.Body, .. steps] },
      _ => throw new InvalidOperationException("The selected step does not support that child container.")
    };

    return ReplaceStep(workflow, parentStepId, replacement);
  }

  /// <summary>
  /// Replaces a step anywhere in the flow hierarchy.
  /// </summary>
  public WorkflowDefinition ReplaceStep(WorkflowDefinition workflow, string stepId, WorkflowStep replacement)
  {
    ArgumentNullException.ThrowIfNull(workflow);
    ArgumentNullException.ThrowIfNull(replacement);

    // found is shared across all flows and recursion levels. It becomes true on the first match
    // and is never reset.
    var found = false;
    var flows = workflow.Flows
      .Select(flow => new WorkflowFlow(
        flow.Id,
        flow.Name,
        Transform(flow.Steps, stepId, _ => replacement, ref found)))
      .ToList();

    // The check follows ToList, because the lambdas set found only when the query is materialized.
    if (!found)
    {
      throw new InvalidOperationException($"Workflow step '{stepId}' was not found.");
    }

    return Rebuild(workflow, flows);
  }

  /// <summary>
  /// Removes a step anywhere in the flow hierarchy.
  /// </summary>
  public WorkflowDefinition RemoveStep(WorkflowDefinition workflow, string stepId)
  {
    ArgumentNullException.ThrowIfNull(workflow);
    // Removing a step drops its whole subtree, and every step with that id at any depth is
    // removed.
    var found = false;
    var flows = workflow.Flows
      .Select(flow => new WorkflowFlow(
        flow.Id,
        flow.Name,
        Remove(flow.Steps, stepId, ref found)))
      .ToList();

    if (!found)
    {
      throw new InvalidOperationException($"Workflow step '{stepId}' was not found.");
    }

    return Rebuild(workflow, flows);
  }

  /// <summary>
  /// Moves a step up or down one sibling position.
  /// </summary>
  public WorkflowDefinition MoveStep(WorkflowDefinition workflow, string stepId, int offset)
  {
    ArgumentNullException.ThrowIfNull(workflow);

    // Only single-position moves are accepted; larger reorderings need repeated calls.
    if (offset is not -1 and not 1)
    {
      throw new ArgumentOutOfRangeException(nameof(offset), "Step offset must be -1 or 1.");
    }

    var found = false;
    var flows = workflow.Flows
      .Select(flow => new WorkflowFlow(
        flow.Id,
        flow.Name,
        Move(flow.Steps, stepId, offset, ref found)))
      .ToList();

    if (!found)
    {
      throw new InvalidOperationException($"Workflow step '{stepId}' was not found.");
    }

    return Rebuild(workflow, flows);
  }

  /// <summary>
  /// Replaces the declared workflow variables.
  /// </summary>
  public WorkflowDefinition ReplaceVariables(WorkflowDefinition workflow, IReadOnlyList<WorkflowVariable> variables)
  {
    ArgumentNullException.ThrowIfNull(workflow);
    ArgumentNullException.ThrowIfNull(variables);

    // The definition is built directly here because Rebuild always copies the old variables. Flows
    // are kept, and the variables are replaced as a whole.
    return new WorkflowDefinition(
      workflow.Name,
      workflow.EntryFlowId,
      workflow.Flows,
      variables,
      workflow.Metadata,
      workflow.SchemaVersion);
  }

  /// <summary>
  /// Applies replace to each flow whose id matches case-insensitively, keeps the other flows as the
  /// same instances, and throws if nothing matched.
  /// </summary>
  private static WorkflowDefinition ReplaceFlow(
    WorkflowDefinition workflow,
    string flowId,
    Func<WorkflowFlow, WorkflowFlow> replace)
  {
    var found = false;
    var flows = workflow.Flows.Select(flow =>
    {
      if (!flow.Id.Equals(flowId, StringComparison.OrdinalIgnoreCase))
      {
        return flow;
      }

      found = true;
      return replace(flow);
    }).ToList();

    if (!found)
    {
      throw new InvalidOperationException($"Workflow flow '{flowId}' was not found.");
    }

    return Rebuild(workflow, flows);
  }

  /// <summary>
  /// Returns the first step with the id, or null. Flows are searched in order, and each step is
  /// tested before its Then, Else and Body children.
  /// </summary>
  private static WorkflowStep? FindStep(WorkflowDefinition workflow, string stepId)
  {
    foreach (var flow in workflow.Flows)
    {
      if (FindStep(flow.Steps, stepId) is { } found)
      {
        return found;
      }
    }

    return null;
  }

  private static WorkflowStep? FindStep(IReadOnlyList<WorkflowStep> steps, string stepId)
  {
    foreach (var step in steps)
    {
      if (step.Id.Equals(stepId, StringComparison.OrdinalIgnoreCase))
      {
        return step;
      }

      if (FindStep(step.ThenSteps, stepId) is { } nestedThen)
      {
        return nestedThen;
      }

      if (FindStep(step.ElseSteps, stepId) is { } nestedElse)
      {
        return nestedElse;
      }

      if (FindStep(step.Body, stepId) is { } nestedBody)
      {
        return nestedBody;
      }
    }

    return null;
  }

  /// <summary>
  /// Keeps every definition property except Flows; all flow and step edits end here.
  /// </summary>
  private static WorkflowDefinition Rebuild(WorkflowDefinition workflow, IReadOnlyList<WorkflowFlow> flows)
  {
    return new WorkflowDefinition(
      workflow.Name,
      workflow.EntryFlowId,
      flows,
      workflow.Variables,
      workflow.Metadata,
      workflow.SchemaVersion);
  }

  /// <summary>
  /// A matched step is replaced whole and its children are not searched. Unmatched steps are copied
  /// with all three child lists rebuilt recursively, so the tree is copied even where nothing
  /// matches. Matching continues after a hit, so steps with duplicate ids are all transformed.
  /// </summary>
  private static IReadOnlyList<WorkflowStep> Transform(
    IReadOnlyList<WorkflowStep> steps,
    string stepId,
    Func<WorkflowStep, WorkflowStep> transform,
    ref bool found)
  {
    var result = new List<WorkflowStep>(steps.Count);

    foreach (var step in steps)
    {
      if (step.Id.Equals(stepId, StringComparison.OrdinalIgnoreCase))
      {
        found = true;
        result.Add(transform(step));
        continue;
      }

      result.Add(step with
      {
        ThenSteps = Transform(step.ThenSteps, stepId, transform, ref found),
        ElseSteps = Transform(step.ElseSteps, stepId, transform, ref found),
        Body = Transform(step.Body, stepId, transform, ref found)
      });
    }

    return result;
  }

  /// <summary>
  /// Skipping a matched step drops it together with its nested children, and later siblings shift
  /// up by one position.
  /// </summary>
  private static IReadOnlyList<WorkflowStep> Remove(IReadOnlyList<WorkflowStep> steps, string stepId, ref bool found)
  {
    var result = new List<WorkflowStep>();

    foreach (var step in steps)
    {
      if (step.Id.Equals(stepId, StringComparison.OrdinalIgnoreCase))
      {
        found = true;
        continue;
      }

      result.Add(step with
      {
        ThenSteps = Remove(step.ThenSteps, stepId, ref found),
        ElseSteps = Remove(step.ElseSteps, stepId, ref found),
        Body = Remove(step.Body, stepId, ref found)
      });
    }

    return result;
  }

  /// <summary>
  /// Looks for the id among direct siblings first; a hit swaps the step with its neighbour and ends
  /// the work at this level. Otherwise it descends into each step's Then, Else and Body lists, in
  /// that order, until a match sets found.
  /// </summary>
  private static IReadOnlyList<WorkflowStep> Move(IReadOnlyList<WorkflowStep> steps, string stepId, int offset, ref bool found)
  {
    var list = steps.ToList();
    var index = list.FindIndex(step => step.Id.Equals(stepId, StringComparison.OrdinalIgnoreCase));

    if (index >= 0)
    {
      found = true;
      // Clamping keeps edge moves in place: with 3 steps, index 0 with offset -1 gives target 0,
      // and index 2 with +1 gives target 2. The list is unchanged, but found is still set.
      var target = Math.Clamp(index + offset, 0, list.Count - 1);

      if (target != index)
      {
        (list[index], list[target]) = (list[target], list[index]);
      }

      return list;
    }

    // The loop stops once found is true, so only the first nested match is moved and later
    // siblings are left untouched.
    for (var i = 0; i < list.Count && !found; i++)
    {
      var step = list[i];
      // The found checks skip Else and Body when an earlier branch already held the match; this
      // prevents a second step with the same id from also moving.
      list[i] = step with
      {
        ThenSteps = Move(step.ThenSteps, stepId, offset, ref found),
        ElseSteps = found ? step.ElseSteps : Move(step.ElseSteps, stepId, offset, ref found),
        Body = found ? step.Body : Move(step.Body, stepId, offset, ref found)
      };
    }

    return list;
  }
}
