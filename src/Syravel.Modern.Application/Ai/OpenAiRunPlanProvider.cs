/*
 * Asks an OpenAI model for a Syravel action plan. The request carries fixed instructions, the goal
 * and, when given, the current script as JSON, and a strict JSON schema matching exactly what
 * AiRunPlanParser reads; the reply goes through that parser.
 */
using System.Text;
using Syravel.Modern.Application.Scripting;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Ai;

public sealed class OpenAiRunPlanProvider : IAiRunPlanProvider
{
    public const string SchemaName = "syravel_run_plan";

    private const string Instructions =
        "You plan Syravel macros. A Syravel action plan is a short title and an ordered list of desktop input actions " +
        "(mouse, keyboard, text, clipboard, waits, commands) that a macro player replays on a Windows desktop. " +
        "Give each action its type, screen coordinates x and y (0 when unused), its text (empty when unused), " +
        "a delay before it in seconds (at least 0.0001), how many times it repeats (at least 1) and the reason for it. " +
        "Never include passwords, keys, tokens or other secrets.";

    internal static readonly string ActionProperties =
        $$"""
        "type": { "type": "string", "enum": [{{string.Join(", ", Enum.GetNames<MacroActionType>().Select(name => $"\"{name}\""))}}] },
        "x": { "type": "integer" },
        "y": { "type": "integer" },
        "text": { "type": "string" },
        "delaySeconds": { "type": "number" },
        "repeatCount": { "type": "integer" }
        """;

    private static readonly string Schema =
        $$"""
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["title", "actions"],
          "properties": {
            "title": { "type": "string" },
            "actions": {
              "type": "array",
              "items": {
                "type": "object",
                "additionalProperties": false,
                "required": ["type", "x", "y", "text", "delaySeconds", "repeatCount", "reason"],
                "properties": {
                  {{ActionProperties}},
                  "reason": { "type": "string" }
                }
              }
            }
          }
        }
        """;

    private readonly IOpenAiResponseTextClient _client;
    private readonly AiRunPlanParser _parser = new();

    public OpenAiRunPlanProvider(IOpenAiResponseTextClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public async Task<AiRunPlan> CreatePlanAsync(AiPlanRequest request, string apiKey, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var input = new StringBuilder().Append("Goal: ").AppendLine(request.Goal);
        if (request.CurrentScript is not null)
        {
            input.AppendLine().AppendLine("Current script (JSON):").AppendLine(new JsonMacroScriptSerializer().Serialize(request.CurrentScript));
        }

        var reply = await _client.CreateAsync(
            new OpenAiResponseTextRequest(request.Model, Instructions, input.ToString(), SchemaName, Schema),
            apiKey,
            cancellationToken);
        return _parser.Parse(reply);
    }
}
