/*
 * Sits between a user's goal and the plan provider. It refuses the call when AI is disabled,
 * validates the goal, fetches the API key, then forwards a request carrying the model and the
 * optional current script. Options are normalized once in the constructor, so every request uses a
 * trimmed, non-blank model.
 */
using Syravel.Modern.Application.RunHistory;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Ai;

public sealed class AiPlanningService
{
    private readonly AiPlanningOptions _options;
    private readonly IAiApiKeyProvider _apiKeyProvider;
    private readonly IAiRunPlanProvider _planProvider;
    private readonly RunLogRedactor _redactor = new();

    public AiPlanningService(
        AiPlanningOptions options,
        IAiApiKeyProvider apiKeyProvider,
        IAiRunPlanProvider planProvider)
    {
        _options = (options ?? throw new ArgumentNullException(nameof(options))).Normalize();
        _apiKeyProvider = apiKeyProvider ?? throw new ArgumentNullException(nameof(apiKeyProvider));
        _planProvider = planProvider ?? throw new ArgumentNullException(nameof(planProvider));
    }

    public Task<AiRunPlan> CreatePlanAsync(string goal, CancellationToken cancellationToken)
    {
        return CreatePlanAsync(goal, null, cancellationToken);
    }

    public async Task<AiRunPlan> CreatePlanAsync(
        string goal,
        MacroScript? currentScript,
        CancellationToken cancellationToken)
    {
        if (!_options.Enabled)
            throw new InvalidOperationException("AI features are disabled.");

        if (string.IsNullOrWhiteSpace(goal))
            throw new ArgumentException("AI planning goal is required.", nameof(goal));

        var normalizedGoal = goal.Trim();
        // The limit is checked after trimming, so surrounding whitespace does not count toward the
        // 4000 characters.
        if (normalizedGoal.Length > 4000)
            throw new ArgumentException("AI planning goals cannot exceed 4000 characters.", nameof(goal));
        // Any change the redactor makes is treated as a sign of a secret, so the goal is rejected
        // outright instead of being sent in redacted form.
        if (!string.Equals(normalizedGoal, _redactor.Redact(normalizedGoal), StringComparison.Ordinal))
            throw new ArgumentException("The AI planning goal appears to contain a secret. Remove it before continuing.", nameof(goal));

        // The key is requested only after every goal check has passed, so a rejected goal never
        // triggers a key lookup.
        var apiKey = await _apiKeyProvider.GetApiKeyAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("OpenAI API key is not configured.");

        var request = new AiPlanRequest(normalizedGoal, _options.Model, currentScript);

        return await _planProvider.CreatePlanAsync(request, apiKey, cancellationToken);
    }
}
