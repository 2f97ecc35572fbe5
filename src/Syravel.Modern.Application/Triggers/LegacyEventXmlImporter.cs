/*
 * Turns a legacy XML event list into a trigger profile. Every element named Event, at any depth,
 * is read through child elements matched without regard to case. An event without a script path,
 * trigger type or trigger data, or with an unknown type, is skipped and does not fail the import.
 * Known legacy type strings map to a trigger type and normalized data, and file data is rewritten
 * in FileTriggerData's format. Only empty or malformed XML throws, as InvalidOperationException.
 */
using Syravel.Modern.Domain;
using System.Xml;
using System.Xml.Linq;

namespace Syravel.Modern.Application.Triggers;

public sealed class LegacyEventXmlImporter
{
    public TriggerProfile Import(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            throw new InvalidOperationException("Legacy event XML is empty.");
        }

        try
        {
            var document = XDocument.Parse(xml);
            // LocalName matching ignores XML namespaces, and Descendants finds Event elements
            // nested at any level.
            var triggers = document.Descendants()
                .Where(element => string.Equals(element.Name.LocalName, "Event", StringComparison.OrdinalIgnoreCase))
                .Select(ParseEvent)
                .Where(trigger => trigger is not null)
                .Cast<TriggerDefinition>()
                .ToList();

            return new TriggerProfile("Imported legacy Events.xml", triggers, TriggerProfile.CurrentSchemaVersion);
        }
        catch (XmlException exception)
        {
            // The parse error is kept as the inner exception.
            throw new InvalidOperationException("Legacy event XML is invalid.", exception);
        }
    }

    private static TriggerDefinition? ParseEvent(XElement element)
    {
        var path = ChildValue(element, "path");
        var triggerType = ChildValue(element, "triggeringTypeLocal");
        var triggerData = ChildValue(element, "triggeringData");
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(triggerType) || string.IsNullOrWhiteSpace(triggerData))
        {
            return null;
        }

        var mapped = MapTrigger(triggerType, triggerData);
        if (mapped is null)
        {
            return null;
        }

        var name = ChildValue(element, "name");
        if (string.IsNullOrWhiteSpace(name))
        {
            // A missing name is built from the mapped trigger. For example, a hotkey with data
            // "Ctrl+F5" becomes "Hotkey Ctrl+F5".
            name = CreateName(mapped.Value.Type, mapped.Value.Data);
        }

        // For "C:\Macros\backup.json" this gives "backup". A path ending in a separator gives an
        // empty string, so the trigger name is used instead.
        var scriptName = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(scriptName))
        {
            scriptName = name;
        }

        return new TriggerDefinition(
            name.Trim(),
            mapped.Value.Type,
            mapped.Value.Data,
            scriptName,
            path.Trim(),
            ParseRepeatCount(ChildValue(element, "playRepeatCount")),
            NullIfBlank(ChildValue(element, "description")));
    }

    private static (TriggerType Type, string Data)? MapTrigger(string triggerType, string triggerData)
    {
        // The type string is matched exactly, with case, after trimming. Any other value returns
        // null, and the event is skipped.
        return triggerType.Trim() switch
        {
            "HotKeyTrigger" => (TriggerType.HotKey, triggerData.Trim()),
            "IdleMonitorTrigger" => (TriggerType.Idle, triggerData.Trim()),
            "FileMonitorTrigger" => MapFileTrigger(triggerData),
            "ProcessMonitorTrigger" => MapProcessTrigger(triggerData),
            "Clipboard" => (TriggerType.ClipboardText, triggerData.Trim()),
            _ => null
        };
    }

    private static (TriggerType Type, string Data)? MapFileTrigger(string triggerData)
    {
        // Legacy file data is "path|change|subfolders". For example, "C:\in|Create|false" maps to
        // FileCreated with "C:\in|subfolders=false". The change type is compared without regard to
        // case.
        var parts = triggerData.Split('|', StringSplitOptions.TrimEntries);
        if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0]))
        {
            return null;
        }

        var changeType = parts[1].ToLowerInvariant() switch
        {
            "create" => TriggerType.FileCreated,
            "change" => TriggerType.FileChanged,
            "delete" => TriggerType.FileDeleted,
            "rename" => TriggerType.FileRenamed,
            _ => (TriggerType?)null
        };

        if (changeType is null)
        {
            return null;
        }

        // A missing or non-boolean third part leaves subfolders included.
        var includeSubdirectories = true;
        if (parts.Length >= 3 && bool.TryParse(parts[2], out var parsedSubdirectories))
        {
            includeSubdirectories = parsedSubdirectories;
        }

        return (changeType.Value, new FileTriggerData(parts[0], includeSubdirectories).ToDataString());
    }

    private static (TriggerType Type, string Data)? MapProcessTrigger(string triggerData)
    {
        var parts = triggerData.Split('|', StringSplitOptions.TrimEntries);
        if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0]))
        {
            return null;
        }

        // Only "terminated", in any case, means stopped. Any other second part means started. The
        // data keeps only the process name from the first part.
        return (
            parts[1].Equals("terminated", StringComparison.OrdinalIgnoreCase)
                ? TriggerType.ProcessStopped
                : TriggerType.ProcessStarted,
            parts[0]);
    }

    private static string ChildValue(XElement element, string name)
    {
        // The first matching child wins, and its Value joins all nested text. A missing child
        // gives an empty string, which callers treat as blank.
        return element.Elements()
            .FirstOrDefault(child => string.Equals(child.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
            ?.Value.Trim() ?? string.Empty;
    }

    private static int ParseRepeatCount(string value)
    {
        // Non-numeric, zero and negative values all become 1. For example, "0" gives 1 and "3"
        // gives 3.
        return int.TryParse(value, out var count) && count > 0 ? count : 1;
    }

    private static string? NullIfBlank(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string CreateName(TriggerType type, string data)
    {
        // File names show only the path, taken by parsing the data back. For example,
        // "C:\in|subfolders=false" gives "File created C:\in". Idle data gets an "s" suffix, so
        // "300" gives "Idle 300s".
        return type switch
        {
            TriggerType.HotKey => $"Hotkey {data}",
            TriggerType.ClipboardText => $"Clipboard {data}",
            TriggerType.FileCreated => $"File created {FileTriggerData.Parse(data).Path}",
            TriggerType.FileChanged => $"File changed {FileTriggerData.Parse(data).Path}",
            TriggerType.FileDeleted => $"File deleted {FileTriggerData.Parse(data).Path}",
            TriggerType.FileRenamed => $"File renamed {FileTriggerData.Parse(data).Path}",
            TriggerType.ProcessStarted => $"Process started {data}",
            TriggerType.ProcessStopped => $"Process stopped {data}",
            TriggerType.Idle => $"Idle {data}s",
            _ => $"{type} {data}"
        };
    }
}
