/*
 * Validates an AI planning call before it reaches the plan provider. The options must enable AI,
 * and the goal must be non-blank, at most 4000 characters after trimming and unchanged by
 * redaction. Context arguments must pass name, length, single-line and secret checks. The API key
 * is fetched only after every check passes. The trimmed goal, model, workflow, resolved flow id
 * and cleaned arguments then go to the provider as one request.
 */
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain.Workflows;
using Syravel.Modern.Application.RunHistory;

namespace Syravel.Modern.Application.Ai;

public sealed class AiWorkflowPlanningService
{
    private const int MaximumGoalLength = 4000;
    private const int MaximumArguments = 20;
    private const int MaximumArgumentValueLength = 500;
    private readonly AiPlanningOptions _options;
    private readonly IAiApiKeyProvider _apiKeyProvider;
    private readonly IAiWorkflowPlanProvider _planProvider;
    /// <summary>
    /// Used only to detect secrets: its output is compared with the input and is never sent on.
    /// </summary>
    private readonly RunLogRedactor _redactor = new();

    public AiWorkflowPlanningService(
        AiPlanningOptions options,
        IAiApiKeyProvider apiKeyProvider,
        IAiWorkflowPlanProvider planProvider)
    {
        // Options are stored normalized, so later reads of Enabled and Model see the normalized
        // values.
        _options = (options ?? throw new ArgumentNullException(nameof(options))).Normalize();
        _apiKeyProvider = apiKeyProvider ?? throw new ArgumentNullException(nameof(apiKeyProvider));
        _planProvider = planProvider ?? throw new ArgumentNullException(nameof(planProvider));
    }

    public async Task<AiWorkflowPlan> CreatePlanAsync(
        string goal,
        WorkflowDefinition currentWorkflow,
        string targetFlowId,
        IReadOnlyDictionary<string, string> arguments,
        DesktopAgentObservation? observation,
        CancellationToken cancellationToken)
    {
        // Disabled options fail first, before any argument is examined, including a null workflow.
        if (!_options.Enabled)
        {
            throw new InvalidOperationException("AI features are disabled.");
        }

        ArgumentNullException.ThrowIfNull(currentWorkflow);

        if (string.IsNullOrWhiteSpace(goal))
        {
            throw new ArgumentException("AI workflow goal is required.", nameof(goal));
        }

        // The limit applies after trimming, so a 4010-character goal with 20 surrounding spaces
        // counts as 3990 and passes.
        var normalizedGoal = goal.Trim();
        if (normalizedGoal.Length > MaximumGoalLength)
        {
            throw new ArgumentException(
                $"The AI workflow goal cannot exceed {MaximumGoalLength} characters.",
                nameof(goal));
        }

        // If the redactor changes anything, under an ordinal comparison, the goal holds something
        // it treats as a secret, and the goal is rejected rather than sent redacted.
        if (!string.Equals(normalizedGoal, _redactor.Redact(normalizedGoal), StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The AI workflow goal appears to contain a secret. Remove it before continuing.",
                nameof(goal));
        }

        // A blank target falls back to the workflow's entry flow; otherwise the trimmed id is used
        // for both the lookup and the request.
        var flowId = string.IsNullOrWhiteSpace(targetFlowId)
            ? currentWorkflow.EntryFlowId
            : targetFlowId.Trim();
        // The returned flow is unused; the lookup runs before the argument checks and the key
        // fetch.
        currentWorkflow.GetFlow(flowId);
        var validatedArguments = ValidateArguments(arguments);

        // A blank key stops the call before the provider is reached.
        var apiKey = await _apiKeyProvider.GetApiKeyAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("OpenAI API key is not configured.");
        }

        return await _planProvider.CreatePlanAsync(
            new AiWorkflowBuildRequest(
                normalizedGoal,
                _options.Model,
                currentWorkflow,
                flowId,
                validatedArguments,
                observation),
            apiKey,
            cancellationToken);
    }

    private IReadOnlyDictionary<string, string> ValidateArguments(
        IReadOnlyDictionary<string, string>? arguments)
    {
        // Null or empty input yields a new empty case-insensitive dictionary, so the request never
        // carries null arguments.
        if (arguments is null || arguments.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // The count limit applies to raw entries, before any name is trimmed or merged.
        if (arguments.Count > MaximumArguments)
        {
            throw new ArgumentException(
                $"AI workflow context supports at most {MaximumArguments} arguments.",
                nameof(arguments));
        }

        var validated = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var argument in arguments)
        {
            // Null keys or values become empty strings. An empty name then fails the name check,
            // while an empty value is allowed.
            var name = argument.Key?.Trim() ?? string.Empty;
            var value = argument.Value?.Trim() ?? string.Empty;

            if (!IsValidArgumentName(name))
            {
                throw new ArgumentException(
                    $"AI workflow context argument '{name}' has an invalid name.",
                    nameof(arguments));
            }

            if (AiSensitiveDataGuard.LooksLikeSensitiveName(name))
            {
                throw new ArgumentException(
                    $"AI workflow context argument '{name}' appears to contain secret data.",
                    nameof(arguments));
            }

            if (value.Length > MaximumArgumentValueLength ||
                value.Contains('\r') ||
                value.Contains('\n'))
            {
                throw new ArgumentException(
                    $"AI workflow context argument '{name}' must be a single value of at most {MaximumArgumentValueLength} characters.",
                    nameof(arguments));
            }

            if (AiSensitiveDataGuard.ContainsSensitiveValue(value))
            {
                throw new ArgumentException(
                    $"AI workflow context argument '{name}' appears to contain secret data.",
                    nameof(arguments));
            }

            // Names are trimmed and compared ignoring case. Keys such as "Id" and " id" are
            // distinct in the input but collide here and are reported as duplicates.
            if (!validated.TryAdd(name, value))
            {
                throw new ArgumentException(
                    $"AI workflow context argument '{name}' is duplicated.",
                    nameof(arguments));
            }
        }

        return validated;
    }

    private static bool IsValidArgumentName(string name)
    {
        // A name has 1 to 64 ASCII characters and starts with a letter or underscore, then uses
        // letters, digits, hyphen, dot or underscore. "_order.id" passes, "1st" fails on its first
        // character and "a b" fails on the space.
        return name.Length is >= 1 and <= 64 &&
               (char.IsAsciiLetter(name[0]) || name[0] == '_') &&
               name.All(character => char.IsAsciiLetterOrDigit(character) ||
                                     character is '-' or '.' or '_');
    }
}
