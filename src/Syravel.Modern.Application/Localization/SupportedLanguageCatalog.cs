/*
 * Holds the fixed set of interface languages and maps any requested language code onto one of
 * them, so callers always get a code from this list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syravel.Modern.Application.Localization;

public sealed record SupportedLanguage(
    string Code,
    string DisplayName);

public static class SupportedLanguageCatalog
{
    public const string DefaultLanguageCode = "en-US";
    public const string HungarianLanguageCode = "hu-HU";
    public const string FrenchLanguageCode = "fr-FR";
    public const string SpanishLanguageCode = "es-ES";
    public const string JapaneseLanguageCode = "ja-JP";

    /// <summary>
    /// The SupportedLanguages property exposes this array itself, in this order, through
    /// IReadOnlyList.
    /// </summary>
    private static readonly SupportedLanguage[] Languages =
    [
        new(DefaultLanguageCode, "English"),
        new(HungarianLanguageCode, "Magyar"),
        new(FrenchLanguageCode, "Français"),
        new(SpanishLanguageCode, "Español"),
        new(JapaneseLanguageCode, "日本語")
    ];

    public static IReadOnlyList<SupportedLanguage> SupportedLanguages => Languages;

    /// <summary>
    /// Null or blank input and any unknown code fall back to en-US. Matching ignores case and
    /// surrounding spaces, and bare two-letter codes are expanded. For example, " hu " gives hu-HU,
    /// "JA-jp" gives the canonical "ja-JP", and "fr-CA" gives en-US.
    /// </summary>
    public static string NormalizeCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return DefaultLanguageCode;
        }

        var trimmedCode = code.Trim();

        if (string.Equals(trimmedCode, "hu", StringComparison.OrdinalIgnoreCase))
        {
            return HungarianLanguageCode;
        }

        if (string.Equals(trimmedCode, "fr", StringComparison.OrdinalIgnoreCase))
        {
            return FrenchLanguageCode;
        }

        if (string.Equals(trimmedCode, "es", StringComparison.OrdinalIgnoreCase))
        {
            return SpanishLanguageCode;
        }

        if (string.Equals(trimmedCode, "ja", StringComparison.OrdinalIgnoreCase))
        {
            return JapaneseLanguageCode;
        }

        var supportedLanguage = Languages.FirstOrDefault(language =>
            string.Equals(language.Code, trimmedCode, StringComparison.OrdinalIgnoreCase));
        return supportedLanguage?.Code ?? DefaultLanguageCode;
    }
}
