/*
 * Converts macro scripts between the domain model and two stored forms: indented camel-case JSON
 * through private record types, and a legacy text format with one action per line in six
 * semicolon-separated columns, optionally encrypted into a single-entry zip. JSON reading checks
 * the schema version, the action rows and the enum values before building the domain script, and
 * every format problem surfaces as ScriptFormatException. The exporter writes text that the
 * importer reads back column for column, with two legacy type names mapped both ways. The package
 * class encrypts that text with LegacyStringCipher on the way out and decrypts it on the way in.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Scripting;

public sealed class JsonMacroScriptSerializer
{
    /// <summary>
    /// Both directions share these options so property names and enum spellings match. Enums are
    /// written as names, and null values such as empty metadata are left out.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public string Serialize(MacroScript script)
    {
        ArgumentNullException.ThrowIfNull(script);
        return JsonSerializer.Serialize(MacroScriptDto.FromDomain(script), Options);
    }

    public MacroScript Deserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ScriptFormatException("Script JSON is empty.");
        }

        // Malformed JSON or values of the wrong type raise JsonException, which is wrapped in the
        // same ScriptFormatException used by the validation checks below.
        try
        {
            var dto = JsonSerializer.Deserialize<MacroScriptDto>(json, Options);
            // A literal null document deserializes to null instead of throwing.
            if (dto is null)
            {
                throw new ScriptFormatException("Script JSON did not contain a script.");
            }

            return dto.ToDomain();
        }
        catch (JsonException ex)
        {
            throw new ScriptFormatException("Script JSON is invalid.", ex);
        }
    }

    private sealed record MacroScriptDto(
        int SchemaVersion,
        string Name,
        IReadOnlyList<MacroActionDto> Actions,
        IReadOnlyDictionary<string, string>? Metadata = null)
    {
        public static MacroScriptDto FromDomain(MacroScript script)
        {
            // Empty metadata becomes null, so the WhenWritingNull option omits the property
            // entirely.
            return new MacroScriptDto(
                script.SchemaVersion,
                script.Name,
                script.Actions.Select(MacroActionDto.FromDomain).ToList(),
                script.Metadata.Count > 0 ? script.Metadata : null);
        }

        public MacroScript ToDomain()
        {
            // Only versions 1 and 2 can be read. Anything else is rejected, including a missing
            // field that defaults to 0.
            if (SchemaVersion is not 1 and not 2)
            {
                throw new ScriptFormatException($"Unsupported script schema version {SchemaVersion}.");
            }

            if (Actions is null)
            {
                throw new ScriptFormatException("Script JSON is missing an actions array.");
            }

            // This must run before the type check, because that check's lambda reads action.Type
            // and would fail on a row written as null in the array.
            if (Actions.Any(action => action is null))
            {
                throw new ScriptFormatException("Script JSON contains a null action row.");
            }

            // The string enum converter also accepts plain integers, so without this check a
            // number such as 99 would deserialize into an undefined enum value.
            if (Actions.Any(action => !Enum.IsDefined(action.Type)))
            {
                throw new ScriptFormatException("Script JSON contains an unsupported action type.");
            }

            // Version 1 files may not use the three newer action types. Version 2 files may use
            // any defined type.
            if (SchemaVersion == 1
                && Actions.Any(action => action.Type is MacroActionType.WaitForPixelColor or MacroActionType.WaitForImage or MacroActionType.Jump))
            {
                throw new ScriptFormatException("Schema v1 scripts cannot contain Syravel 3 action types.");
            }

            return new MacroScript(
                Name,
                Actions.Select(action => action.ToDomain()),
                SchemaVersion,
                Metadata);
        }
    }

    private sealed record MacroActionDto(
        MacroActionType Type,
        int X,
        int Y,
        string Text,
        double DelaySeconds,
        int RepeatCount)
    {
        public static MacroActionDto FromDomain(MacroAction action)
        {
            return new MacroActionDto(action.Type, action.X, action.Y, action.Text, action.DelaySeconds, action.RepeatCount);
        }

        public MacroAction ToDomain()
        {
            return new MacroAction(Type, X, Y, Text, DelaySeconds, RepeatCount);
        }
    }
}

public sealed class LegacyMacroScriptExporter
{
    public byte[] ExportPackage(MacroScript script, string entryName)
    {
        return LegacySyravelPackage.CreatePackage(entryName, ExportPlainText(script));
    }

    /// <summary>
    /// Writes one line per action in the column order X;Y;Text;Delay;Type;Repeat. For example,
    /// typing hello at 10,20 with a 0.5 second delay and one repeat becomes
    /// 10;20;hello;0.5;SendKeys;1.
    /// </summary>
    public string ExportPlainText(MacroScript script)
    {
        ArgumentNullException.ThrowIfNull(script);
        var builder = new StringBuilder();
        foreach (var action in script.Actions)
        {
            // The support check, the line-break check and the output all use the normalized copy,
            // not the original action.
            var normalized = action.Normalize();
            if (!MacroActionCatalog.Get(normalized.Type).SupportsLegacyExport)
            {
                throw new ScriptFormatException($"{normalized.Type} actions are not supported by legacy Syravel export.");
            }

            // Each action must stay on one line because the importer splits the text with
            // ReadLine. Semicolons in the text are allowed, since the importer rejoins the middle
            // columns.
            if (normalized.Text.Contains('\r') || normalized.Text.Contains('\n'))
            {
                throw new ScriptFormatException($"{normalized.Type} action text cannot contain line breaks in legacy Syravel export.");
            }

            // Invariant culture keeps the numbers free of local formatting and writes the delay
            // with a dot, which is the form the importer tries first.
            builder.Append(normalized.X.ToString(CultureInfo.InvariantCulture));
            builder.Append(';');
            builder.Append(normalized.Y.ToString(CultureInfo.InvariantCulture));
            builder.Append(';');
            builder.Append(normalized.Text);
            builder.Append(';');
            builder.Append(normalized.DelaySeconds.ToString(CultureInfo.InvariantCulture));
            builder.Append(';');
            builder.Append(ToLegacyActionType(normalized.Type));
            builder.Append(';');
            builder.Append(normalized.RepeatCount.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine();
        }

        return builder.ToString();
    }

    /// <summary>
    /// Two types keep their legacy names, matching ParseActionType in the importer. Every other
    /// type is written by its enum name.
    /// </summary>
    private static string ToLegacyActionType(MacroActionType type)
    {
        return type switch
        {
            MacroActionType.SendText => "SendKeys",
            MacroActionType.Command => "CmdPrompt",
            _ => type.ToString()
        };
    }
}

public sealed class LegacyMacroScriptImporter
{
    public MacroScript ImportPackage(string scriptName, byte[] packageBytes)
    {
        ArgumentNullException.ThrowIfNull(packageBytes);
        var text = LegacySyravelPackage.DecryptPackage(packageBytes);
        return ImportPlainText(scriptName, text);
    }

    /// <summary>
    /// Imported scripts always get schema version 1 and no metadata.
    /// </summary>
    public MacroScript ImportPlainText(string scriptName, string text)
    {
        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        var actions = new List<MacroAction>();
        using var reader = new StringReader(text);
        // Every physical line is counted, including skipped ones, so error messages point at the
        // real line in the text.
        var lineNumber = 0;
        while (reader.ReadLine() is { } line)
        {
            lineNumber++;
            // Blank lines and lines starting with $ carry no action and are skipped.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('$'))
            {
                continue;
            }

            // Columns are read from both ends so that text containing semicolons survives. The
            // first two and last three columns are fixed, and everything between them is text.
            var parts = line.Split(';');
            if (parts.Length < 6)
            {
                throw new ScriptFormatException($"Legacy script line {lineNumber} has {parts.Length} columns; expected at least 6.");
            }

            // ArgumentException covers unknown type names from ParseActionType. All three
            // exception kinds are reported with the line number and the original exception
            // attached.
            try
            {
                var x = int.Parse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture);
                var y = int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture);
                // Takes the Length - 5 middle columns and joins them again. For example,
                // 10;20;a;b;0.5;SendKeys;1 splits into 7 parts and gives the text a;b.
                var actionText = string.Join(";", parts.Skip(2).Take(parts.Length - 5));
                var delaySeconds = ParseLegacyDelay(parts[^3]);
                var type = ParseActionType(parts[^2]);
                var repeat = int.Parse(parts[^1], NumberStyles.Integer, CultureInfo.InvariantCulture);
                actions.Add(new MacroAction(type, x, y, actionText, delaySeconds, repeat));
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                throw new ScriptFormatException($"Legacy script line {lineNumber} is invalid.", ex);
            }
        }

        return new MacroScript(scriptName, actions, 1, null);
    }

    private static MacroActionType ParseActionType(string value)
    {
        // Matching is case-insensitive and ignores surrounding whitespace. The two legacy names
        // are checked before falling back to enum names.
        var trimmed = value.Trim();
        if (string.Equals(trimmed, "SendKeys", StringComparison.OrdinalIgnoreCase))
        {
            return MacroActionType.SendText;
        }

        if (string.Equals(trimmed, "CmdPrompt", StringComparison.OrdinalIgnoreCase))
        {
            return MacroActionType.Command;
        }

        return Enum.TryParse<MacroActionType>(trimmed, true, out var parsed)
            ? parsed
            : throw new ArgumentException($"Unsupported legacy action type '{value}'.", nameof(value));
    }

    /// <summary>
    /// Tries a dot decimal first, then a comma. For 1,5 the invariant parse fails because Float
    /// styles do not allow group separators, and the comma copy returns 1.5.
    /// </summary>
    private static double ParseLegacyDelay(string value)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
        {
            return result;
        }

        // The format is cloned because the invariant NumberFormatInfo is read-only and cannot be
        // changed directly.
        var commaCulture = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        commaCulture.NumberDecimalSeparator = ",";
        return double.TryParse(value, NumberStyles.Float, commaCulture, out result)
            ? result
            : throw new FormatException($"Legacy delay '{value}' is not a valid number.");
    }
}

public static class LegacySyravelPackage
{
    /// <summary>
    /// The result is a zip with one entry named entryName, whose UTF-8 content is the encrypted
    /// text.
    /// </summary>
    public static byte[] CreatePackage(string entryName, string plainText)
    {
        if (string.IsNullOrWhiteSpace(entryName))
        {
            throw new ArgumentException("Entry name is required.", nameof(entryName));
        }

        ArgumentNullException.ThrowIfNull(plainText);
        var encrypted = LegacyStringCipher.Encrypt(plainText);

        using var memoryStream = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. Disposing the
        // archive writes the zip directory, so ToArray must come after this block ends.
        using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var stream = archive.CreateEntry(entryName).Open();
            using var writer = new StreamWriter(stream, Encoding.UTF8);
            writer.Write(encrypted);
        }

        return memoryStream.ToArray();
    }

    public static string DecryptPackage(byte[] packageBytes)
    {
        // An empty array is rejected before it reaches the zip reader.
        if (packageBytes.Length == 0)
        {
            throw new ScriptFormatException("Legacy package is empty.");
        }

        try
        {
            using var memoryStream = new MemoryStream(packageBytes);
            using var archive = new ZipArchive(memoryStream, ZipArchiveMode.Read);
            // Only the first entry is read, and any other entries are ignored.
            var entry = archive.Entries.FirstOrDefault()
                ?? throw new ScriptFormatException("Legacy package does not contain a script entry.");
            using var stream = entry.Open();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return LegacyStringCipher.Decrypt(reader.ReadToEnd());
        }
        catch (InvalidDataException ex)
        {
            throw new ScriptFormatException("Legacy package is not a valid zip file.", ex);
        }
        catch (FormatException ex)
        {
            throw new ScriptFormatException("Legacy package encrypted payload is invalid.", ex);
        }
    }
}
