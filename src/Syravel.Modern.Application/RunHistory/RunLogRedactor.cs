/*
 * Masks credentials in free text by running five regular expressions in sequence. Each one
 * replaces the secret but keeps a label, so the log still shows what kind of value was removed.
 */
using System;
using System.Text.RegularExpressions;

namespace Syravel.Modern.Application.RunHistory;

public sealed partial class RunLogRedactor {
	public string Redact(string? value) {
		// Null and empty input both become an empty string, so stored details are never null.
		if (string.IsNullOrEmpty(value)) {
			return string.Empty;
		}

		var redacted = BearerTokenRegex().Replace(value, "Bearer [redacted]");
		redacted = OpenAiApiKeyRegex().Replace(redacted, "sk-[redacted]");
		redacted = JsonWebTokenRegex().Replace(redacted, "[redacted JWT]");
		// Connection-string secrets are handled before the general assignment pattern because
		// their value runs to the next semicolon or line end, so a password with spaces is removed
		// whole; the later pattern stops at the first space and leaves a redacted value alone.
		redacted = ConnectionStringSecretRegex().Replace(redacted, "$1=[redacted]");
		return SecretAssignmentRegex().Replace(redacted, "$1=[redacted]");
	}

	[GeneratedRegex(@"Bearer\s+[^\s\""]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex BearerTokenRegex();

	[GeneratedRegex(@"\b([A-Z0-9_]*(?:API_KEY|TOKEN|SECRET|PASSWORD|KEY))\s*=\s*(?!\[redacted\])[^\s\""]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex SecretAssignmentRegex();

	[GeneratedRegex(@"\bsk-(?:proj-|svcacct-)?[A-Za-z0-9_-]{8,}\b", RegexOptions.CultureInvariant)]
	private static partial Regex OpenAiApiKeyRegex();

	[GeneratedRegex(@"\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b", RegexOptions.CultureInvariant)]
	private static partial Regex JsonWebTokenRegex();

	[GeneratedRegex(@"\b(Password|Pwd|AccountKey|SharedAccessKey|SharedAccessSignature)\s*=\s*[^;\r\n]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex ConnectionStringSecretRegex();
}
