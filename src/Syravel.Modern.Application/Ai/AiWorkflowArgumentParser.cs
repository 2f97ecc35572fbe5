/*
 * Reads name=value context arguments from text, one per line, into a case-insensitive dictionary.
 * Blank lines and lines starting with '#' are skipped. Each pair is checked for name format,
 * sensitive names, value length, sensitive values, duplicates and the total count. The first
 * failure throws ArgumentException.
 */
using System.Text.RegularExpressions;

namespace Syravel.Modern.Application.Ai;

public sealed partial class AiWorkflowArgumentParser
{
    private const int MaximumArguments = 20;
    private const int MaximumValueLength = 500;

    public IReadOnlyDictionary<string, string> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Normalizing CRLF first means only '\n' splits lines. A stray '\r' is removed later by
        // Trim.
        foreach (var rawLine in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            // A position of -1 means there is no '=', and 0 means the name is empty. Later '='
            // characters stay in the value, so "url=a=b" gives the value "a=b".
            var separator = line.IndexOf('=');
            if (separator <= 0)
            {
                throw new ArgumentException("AI context arguments must use one name=value pair per line.", nameof(text));
            }

            var name = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (!ArgumentNameRegex().IsMatch(name))
            {
                throw new ArgumentException(
                    $"AI context argument '{name}' must start with a letter or underscore and contain only letters, numbers, '.', '-', or '_'.",
                    nameof(text));
            }

            if (AiSensitiveDataGuard.LooksLikeSensitiveName(name))
            {
                throw new ArgumentException($"AI context argument '{name}' appears to contain secret data.", nameof(text));
            }

            // The limit applies to the trimmed value.
            if (value.Length > MaximumValueLength)
            {
                throw new ArgumentException(
                    $"AI context argument '{name}' exceeds {MaximumValueLength} characters.",
                    nameof(text));
            }

            if (AiSensitiveDataGuard.ContainsSensitiveValue(value))
            {
                throw new ArgumentException($"AI context argument '{name}' appears to contain secret data.", nameof(text));
            }

            // Names compare case-insensitively, so "Host" after "host" is a duplicate.
            if (!arguments.TryAdd(name, value))
            {
                throw new ArgumentException($"AI context argument '{name}' is duplicated.", nameof(text));
            }

            // The count is checked after adding, so the 21st valid pair is the one that throws.
            if (arguments.Count > MaximumArguments)
            {
                throw new ArgumentException(
                    $"AI context supports at most {MaximumArguments} arguments.",
                    nameof(text));
            }
        }

        return arguments;
    }

    /// <summary>
    /// Names are at most 64 characters: one leading character plus up to 63 more.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_.-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex ArgumentNameRegex();
}
