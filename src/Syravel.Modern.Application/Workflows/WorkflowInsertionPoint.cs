/*
 * Where structured edits insert steps: a top-level flow, or the Then, Else or Body container of a
 * parent step.
 */
namespace Syravel.Modern.Application.Workflows;

public sealed record WorkflowInsertionPoint(string FlowId, string? ParentStepId = null, WorkflowStepContainer? Container = null);
