/*
 * What the workflow engine hands to an agent executor for one step: the step, its goal rendered
 * for AI (secret variables redacted), the redacted variable snapshot and whether a person is
 * attending the run.
 */
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Workflows;

public sealed record WorkflowAgentRequest(
    WorkflowStep Step,
    string Goal,
    IReadOnlyDictionary<string, string> Variables,
    bool Attended);
