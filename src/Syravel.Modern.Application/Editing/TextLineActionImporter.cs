/*
 * Turns plain text, given as a string or read from a file as UTF-8 with byte order mark detection,
 * into one TypeText action per line, each given the same delay and repeat count before
 * normalization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Editing;

public sealed class TextLineActionImporter
{
    public IReadOnlyList<MacroAction> ImportFile(string filePath, double delaySeconds, int repeatCount)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path is required.", nameof(filePath));
        }

        using var stream = File.OpenRead(filePath);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return ImportText(reader.ReadToEnd(), delaySeconds, repeatCount);
    }

    public IReadOnlyList<MacroAction> ImportText(string text, double delaySeconds, int repeatCount)
    {
        ArgumentNullException.ThrowIfNull(text);
        return SplitLines(text)
            .Select(line => new MacroAction(MacroActionType.TypeText, 0, 0, line, delaySeconds, repeatCount).Normalize())
            .ToList();
    }

    /// <summary>
    /// CRLF, lone CR and LF all count as line breaks; empty lines are kept, so "a\nb\n" yields
    /// three actions, the last for an empty line.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text) =>
        text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
}
