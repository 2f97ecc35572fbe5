/*
 * Turns a "prefix:value" trigger string into a TriggerDefinition. It checks the required inputs,
 * maps the prefix to a TriggerType, requires positive seconds for idle triggers, and rewrites file
 * trigger data through FileTriggerData. It also derives a display name from the type and the final
 * data.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public static class TriggerDefinitionFactory
{
    public static TriggerDefinition Create(
        string triggerText,
        string scriptName,
        string? scriptPath,
        int repeatCount = 1)
    {
        if (string.IsNullOrWhiteSpace(triggerText))
            throw new ArgumentException("Trigger text is required.", nameof(triggerText));
        if (string.IsNullOrWhiteSpace(scriptName))
            throw new ArgumentException("Script name is required.", nameof(scriptName));

        // The string is split at the first colon only, so "hotkey:Ctrl+:" keeps "Ctrl+:" as its
        // data. An index of 0 (":x") or -1 (no colon) is rejected because the prefix would be
        // empty.
        var separator = triggerText.IndexOf(':');
        if (separator <= 0)
            throw new ArgumentException("Trigger must use prefix:value format.", nameof(triggerText));

        // Both parts are trimmed and the prefix is lower-cased, so " HotKey : F5 " gives the
        // prefix "hotkey" and the data "F5".
        var prefix = triggerText[..separator].Trim().ToLowerInvariant();
        var data = triggerText[(separator + 1)..].Trim();
        if (string.IsNullOrWhiteSpace(data))
            throw new ArgumentException("Trigger data is required.", nameof(triggerText));

        // "folder" and "process" are aliases for file-created and process-started. Any other
        // prefix throws and lists the accepted ones.
        var type = prefix switch
        {
            "hotkey" => TriggerType.HotKey,
            "clipboard" => TriggerType.ClipboardText,
            "folder" or "file-created" => TriggerType.FileCreated,
            "file-changed" => TriggerType.FileChanged,
            "file-deleted" => TriggerType.FileDeleted,
            "file-renamed" => TriggerType.FileRenamed,
            "process" or "process-started" => TriggerType.ProcessStarted,
            "process-stopped" => TriggerType.ProcessStopped,
            "idle" => TriggerType.Idle,
            _ => throw new ArgumentException(
                "Supported trigger prefixes are hotkey, clipboard, folder, file-created, file-changed, file-deleted, file-renamed, process, process-started, process-stopped, and idle.",
                nameof(triggerText))
        };

        // The data is parsed with double.TryParse, which uses the current culture's number format.
        // "30" passes, while "0", "-1" or "abc" throw. The stored data stays the original text,
        // not the parsed number.
        if (type == TriggerType.Idle
            && (!double.TryParse(data, out var seconds) || seconds <= 0))
        {
            throw new ArgumentException("Idle trigger data must be positive seconds.", nameof(triggerText));
        }

        // File data is replaced with FileTriggerData's string form before it is stored and named,
        // so the definition holds the rewritten text.
        if (IsFileTrigger(type))
            data = FileTriggerData.Parse(data).ToDataString();

        // A blank script path is stored as null. repeatCount is passed as given, and TriggerEngine
        // runs values below 1 once.
        return new TriggerDefinition(
            CreateName(type, data),
            type,
            data,
            scriptName,
            string.IsNullOrWhiteSpace(scriptPath) ? null : scriptPath,
            repeatCount);
    }

    private static bool IsFileTrigger(TriggerType type) =>
        type is TriggerType.FileChanged
            or TriggerType.FileCreated
            or TriggerType.FileDeleted
            or TriggerType.FileRenamed;

    /// <summary>
    /// The data "30" for idle becomes "Idle 30s". File types put only the parsed Path into the
    /// name. The default arm covers TriggerType values not listed above.
    /// </summary>
    private static string CreateName(TriggerType type, string data) => type switch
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
