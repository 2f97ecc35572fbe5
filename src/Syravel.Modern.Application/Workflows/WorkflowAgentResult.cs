/*
 * Immutable record where only Decision is required; the other members default to null, empty text
 * or false.
 */
namespace Syravel.Modern.Application.Workflows;

public sealed record WorkflowAgentResult(
  WorkflowAgentDecision Decision,
  IReadOnlyDictionary<string, string>? VariableUpdates = null,
  string Detail = "",
  bool UserDeclined = false);
