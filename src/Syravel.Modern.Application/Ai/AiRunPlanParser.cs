/*
 * Turns model-produced JSON into an AI run plan. Deserialization failures become
 * ArgumentException. The action count and the title are then checked, and each action goes through
 * ToPlannedAction. That method checks the type, delay, repeat count, text and reason, and rejects
 * secret-looking data. It then sets the action's approval requirement from the action catalog.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Syravel.Modern.Application.Approvals;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Ai;

public sealed class AiRunPlanParser
{
    /// <summary>
    /// Matching is case-insensitive, so "actions" and "Actions" both bind, and action types may be
    /// written as enum names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public AiRunPlan Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentException("AI plan JSON is required.", nameof(json));
        }

        AiRunPlanDto? dto;
        try
        {
            dto = JsonSerializer.Deserialize<AiRunPlanDto>(json, Options);
        }
        catch (JsonException exception)
        {
            throw new ArgumentException("AI plan JSON is invalid.", nameof(json), exception);
        }

        // A literal "null" document or an absent actions property both arrive here as null.
        if (dto?.Actions is null)
        {
            throw new ArgumentException("AI plan JSON is missing an actions array.", nameof(json));
        }

        if (dto.Actions.Count is < 1 or > 200)
        {
            throw new ArgumentException("AI plans must contain between 1 and 200 actions.", nameof(json));
        }

        // The title is trimmed before the length check, so "   " counts as 0 characters and is
        // rejected.
        var title = dto.Title?.Trim() ?? string.Empty;
        if (title.Length is < 1 or > 120)
        {
            throw new ArgumentException("AI plan titles must contain between 1 and 120 characters.", nameof(json));
        }

        if (AiSensitiveDataGuard.ContainsSensitiveValue(title))
        {
            throw new ArgumentException("AI plan titles cannot contain secret-looking data.", nameof(json));
        }

        // The Select is lazy, but the AiRunPlan constructor calls ToList, so the per-action checks
        // still throw from within Parse.
        return new AiRunPlan(title, dto.Actions.Select(ToPlannedAction));
    }
    internal static AiPlannedAction ToPlannedAction(AiPlannedActionDto dto)
    {
        // The converter also accepts numbers, so a value such as 999 can deserialize without
        // matching any defined action type.
        if (!Enum.IsDefined(dto.Type))
        {
            throw new ArgumentException($"AI plan contains an unsupported action type '{dto.Type}'.");
        }

        // A missing delay defaults to 0 and is rejected. The finite check stops NaN and infinity
        // from slipping past the range test.
        if (!double.IsFinite(dto.DelaySeconds) || dto.DelaySeconds is < 0.0001 or > 3600)
        {
            throw new ArgumentException("AI plan action delays must be between 0.0001 and 3600 seconds.");
        }

        // A missing repeat count defaults to 0, so every action must state it explicitly.
        if (dto.RepeatCount is < 1 or > 9999)
        {
            throw new ArgumentException("AI plan action repeat counts must be between 1 and 9999.");
        }

        // Text is optional, up to 4000 characters. A reason is required and must be 1 to 500
        // characters after trimming, so a null or whitespace reason fails.
        if ((dto.Text?.Length ?? 0) > 4000 || (dto.Reason?.Trim().Length ?? 0) is < 1 or > 500)
        {
            throw new ArgumentException("AI plan action text or reason exceeds the supported limits.");
        }

        if (AiSensitiveDataGuard.ContainsSensitiveValue(dto.Text)
            || AiSensitiveDataGuard.ContainsSensitiveValue(dto.Reason))
        {
            throw new ArgumentException("AI plan action text and reasons cannot contain secret-looking data.");
        }

        var action = new MacroAction(dto.Type, dto.X, dto.Y, dto.Text ?? string.Empty, dto.DelaySeconds, dto.RepeatCount);
        // The reason is stored as received. Approval comes from whether the catalog entry for the
        // action type requires approval for AI-generated actions.
        return new AiPlannedAction(
            action,
            dto.Reason ?? string.Empty,
            MacroActionCatalog.Get(action.Type).RequiresApprovalWhenAiGenerated
                ? AiApprovalRequirement.RiskyStep
                : AiApprovalRequirement.None);
    }

    /// <summary>
    /// These records bind through their constructors, so any absent property takes its default
    /// value.
    /// </summary>
    private sealed record AiRunPlanDto(
        string? Title,
        IReadOnlyList<AiPlannedActionDto>? Actions);

    internal sealed record AiPlannedActionDto(
        MacroActionType Type,
        int X,
        int Y,
        string? Text,
        double DelaySeconds,
        int RepeatCount,
        string? Reason);
}
