/*
 * Turns trigger profiles into camel-case, indented JSON and back, writing enums as their names.
 * Deserialize rejects blank input, a null result and any schema version other than the current
 * one. Each failure, including a JSON parse error, surfaces as InvalidOperationException, so
 * callers handle one exception type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syravel.Modern.Application.Triggers;

public sealed class TriggerProfileSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };

    public string Serialize(TriggerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return JsonSerializer.Serialize(profile, Options);
    }

    public TriggerProfile Deserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidOperationException("Trigger profile JSON is empty.");
        }

        // A JsonException is wrapped, with the original kept as the inner exception.
        try
        {
            var profile = JsonSerializer.Deserialize<TriggerProfile>(json, Options)
                ?? throw new InvalidOperationException("Trigger profile JSON did not contain a profile.");

            if (profile.SchemaVersion != TriggerProfile.CurrentSchemaVersion)
            {
                throw new InvalidOperationException($"Unsupported trigger profile schema version {profile.SchemaVersion}.");
            }

            return profile;
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException("Trigger profile JSON is invalid.", exception);
        }
    }
}
