/*
 * Collects the text of every element named "string", at any depth, from a legacy XML file. It
 * returns those texts trimmed, non-blank and free of case-insensitive duplicates, in document
 * order. A missing file, or a read or parse failure, yields an empty list rather than an
 * exception.
 */
using System.Xml;
using System.Xml.Linq;

namespace Syravel.Modern.Application.Settings;

public sealed class LegacyRecentScriptsXmlImporter
{
    public async Task<IReadOnlyList<string>> ImportAsync(string filePath, CancellationToken cancellationToken)
    {
        // A blank path throws, unlike a missing file, which returns an empty list.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Legacy recent scripts file path is required.", nameof(filePath));

        if (!File.Exists(filePath))
            return [];

        try
        {
            await using var stream = File.OpenRead(filePath);
            var document = await XDocument.LoadAsync(stream, LoadOptions.None, cancellationToken).ConfigureAwait(false);
            // Matching on LocalName ignores namespaces; element.Value joins all text nested inside
            // the element.
            return document.Descendants()
                .Where(element => string.Equals(element.Name.LocalName, "string", StringComparison.Ordinal))
                .Select(element => element.Value.Trim())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or XmlException
            or InvalidOperationException)
        {
            // Only the four listed exception types become an empty result;
            // OperationCanceledException is not among them and still propagates.
            return [];
        }
    }
}
