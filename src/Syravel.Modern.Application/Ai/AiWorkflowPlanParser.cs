/*
 * Turns model-produced workflow plan JSON into an AI workflow plan of WorkflowStep records, in the
 * manner of AiRunPlanParser: invalid JSON and out-of-range values become ArgumentException,
 * secret-looking data is refused, and every action goes through the run-plan parser's action
 * checks. Steps get ids in document order, and each step's reason is kept under its id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Ai;

public sealed class AiWorkflowPlanParser
{
    private const int MaximumOperations = 200;
    private const int MaximumDepth = 8;
    private const int MaximumVariables = 50;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public AiWorkflowPlan Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException("AI workflow plan JSON is required.", nameof(json));

        PlanDto? dto;
        try
        {
            dto = JsonSerializer.Deserialize<PlanDto>(json, Options);
        }
        catch (JsonException exception)
        {
            throw new ArgumentException("AI workflow plan JSON is invalid.", nameof(json), exception);
        }

        if (dto?.Steps is null || dto.Steps.Count == 0)
            throw new ArgumentException("AI workflow plans must contain at least one step.", nameof(json));

        var title = CheckText(dto.Title, 1, 120, "title");
        var summary = CheckText(dto.Summary, 0, 1000, "summary");
        var variables = (dto.Variables ?? []).Select(variable => new WorkflowVariable(
            CheckText(variable?.Name, 1, 64, "variable name"),
            CheckText(variable?.DefaultValue, 0, 500, "variable value"))).ToList();
        if (variables.Count > MaximumVariables || variables.Any(variable => AiSensitiveDataGuard.LooksLikeSensitiveName(variable.Name)))
            throw new ArgumentException($"AI workflow plans may declare at most {MaximumVariables} variables, none of them secret.", nameof(json));

        var reasons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var operations = 0;
        var steps = ToSteps(dto.Steps, 1, reasons, ref operations);
        return new AiWorkflowPlan(title, summary, variables, steps, reasons);
    }

    private static List<WorkflowStep> ToSteps(IReadOnlyList<StepDto?>? dtos, int depth, Dictionary<string, string> reasons, ref int operations)
    {
        var steps = new List<WorkflowStep>();
        foreach (var dto in dtos ?? [])
        {
            if (dto is null)
                throw new ArgumentException("AI workflow plans cannot contain null steps.");
            if (depth > MaximumDepth)
                throw new ArgumentException($"AI workflow steps cannot be nested more than {MaximumDepth} levels deep.");
            if (++operations > MaximumOperations)
                throw new ArgumentException($"AI workflow plans must contain at most {MaximumOperations} steps.");
            if (!Enum.IsDefined(dto.Kind) || dto.Condition is { } condition && !Enum.IsDefined(condition.Operator))
                throw new ArgumentException("AI workflow plan contains an unsupported step kind or operator.");

            var id = $"ai-{operations:D3}";
            reasons[id] = CheckText(dto.Reason, 1, 500, "step reason");
            var action = dto.Kind == WorkflowStepKind.Action
                ? AiRunPlanParser.ToPlannedAction(
                    (dto.Action ?? throw new ArgumentException("AI workflow action steps need an action.")) with { Reason = dto.Reason }).Action
                : null;
            var thenSteps = ToSteps(dto.ThenSteps, depth + 1, reasons, ref operations);
            var elseSteps = ToSteps(dto.ElseSteps, depth + 1, reasons, ref operations);
            var body = ToSteps(dto.Body, depth + 1, reasons, ref operations);
            steps.Add(new WorkflowStep(
                id,
                CheckText(dto.Name, 0, 120, "step name"),
                dto.Kind,
                action,
                variableName: CheckText(dto.VariableName, 0, 64, "variable name"),
                value: CheckText(dto.Value, 0, 4000, "step value"),
                condition: dto.Condition is null ? null : new WorkflowCondition(
                    CheckText(dto.Condition.VariableName, 1, 64, "condition variable"),
                    dto.Condition.Operator,
                    CheckText(dto.Condition.ComparisonValue, 0, 500, "condition value")),
                thenSteps: thenSteps,
                elseSteps: elseSteps,
                body: body,
                flowId: CheckText(dto.FlowId, 0, 64, "flow id"),
                maxIterations: dto.Kind != WorkflowStepKind.Loop ? 1
                    : dto.MaxIterations is >= 1 and <= 1000 ? dto.MaxIterations
                    : throw new ArgumentException("AI workflow loops must run between 1 and 1000 times."),
                agentGoal: dto.Kind == WorkflowStepKind.Agent ? CheckText(dto.Name, 1, 120, "agent goal") : string.Empty));
        }

        return steps;
    }

    private static string CheckText(string? value, int minimumLength, int maximumLength, string label)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.Length < minimumLength || text.Length > maximumLength)
            throw new ArgumentException($"AI workflow plan {label} must contain between {minimumLength} and {maximumLength} characters.");
        if (AiSensitiveDataGuard.ContainsSensitiveValue(text))
            throw new ArgumentException($"AI workflow plan {label} cannot contain secret-looking data.");
        return text;
    }

    private sealed record PlanDto(string? Title, string? Summary, IReadOnlyList<VariableDto?>? Variables, IReadOnlyList<StepDto?>? Steps);

    private sealed record VariableDto(string? Name, string? DefaultValue);

    private sealed record ConditionDto(string? VariableName, WorkflowConditionOperator Operator, string? ComparisonValue);

    private sealed record StepDto(
        string? Name,
        WorkflowStepKind Kind,
        AiRunPlanParser.AiPlannedActionDto? Action,
        string? VariableName,
        string? Value,
        ConditionDto? Condition,
        IReadOnlyList<StepDto?>? ThenSteps,
        IReadOnlyList<StepDto?>? ElseSteps,
        IReadOnlyList<StepDto?>? Body,
        string? FlowId,
        int MaxIterations,
        string? Reason);
}
