/*
 * What the workflow engine hands to an agent executor for one step.
 */
namespace Syravel.Modern.Application.Workflows;

public sealed record WorkflowAgentRequest;
