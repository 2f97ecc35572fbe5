/*
 * Detects secret-looking names with a regex and secret-looking values by checking whether the
 * run-log redactor would change them.
 */
using System.Text.RegularExpressions;
using Syravel.Modern.Application.RunHistory;

namespace Syravel.Modern.Application.Ai;

internal static partial class AiSensitiveDataGuard
{
    private static readonly RunLogRedactor Redactor = new();

    public static bool LooksLikeSensitiveName(string name)
    {
        return !string.IsNullOrWhiteSpace(name) && SensitiveNameRegex().IsMatch(name);
    }

    public static bool ContainsSensitiveValue(string? value)
    {
        // Any difference between the input and its redacted form means the redactor found
        // something to hide.
        return !string.Equals(value ?? string.Empty, Redactor.Redact(value), StringComparison.Ordinal);
    }

    /// <summary>
    /// A keyword must stand alone or be bounded by '_', '.' or '-'. For example, "db.password" and
    /// "API-KEY" match, but "passwords" and "mytoken" do not.
    /// </summary>
    [GeneratedRegex("(?:^|[_.-])(password|passwd|secret|token|api[_-]?key|private[_-]?key|credential|authorization|cookie)(?:$|[_.-])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SensitiveNameRegex();
}
