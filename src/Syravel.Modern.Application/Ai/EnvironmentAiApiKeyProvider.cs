/*
 * Reads the OpenAI API key from the OPENAI_API_KEY environment variable; null when it is unset or
 * blank, which the planning services report as "not configured".
 */
namespace Syravel.Modern.Application.Ai;

public sealed class EnvironmentAiApiKeyProvider : IAiApiKeyProvider
{
    public const string VariableName = "OPENAI_API_KEY";

    public Task<string?> GetApiKeyAsync(CancellationToken cancellationToken)
    {
        var key = Environment.GetEnvironmentVariable(VariableName);
        return Task.FromResult(string.IsNullOrWhiteSpace(key) ? null : key.Trim());
    }
}
