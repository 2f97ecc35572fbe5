/*
 * Checks a trigger being edited and returns every problem as a message instead of throwing, so all
 * of them can be shown together. An empty list means the draft passed. The data rules match
 * TriggerDefinitionFactory.Create, but the type is already chosen rather than parsed from a
 * prefix.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public static class TriggerDraftValidator
{
    public static IReadOnlyList<string> Validate(
        string eventName,
        TriggerType type,
        string triggerData,
        string scriptName)
    {
        var errors = new List<string>();
        // Name checks run before the type check, so a draft with several faults reports all of
        // them.
        if (string.IsNullOrWhiteSpace(eventName))
            errors.Add("Event name is required.");
        if (string.IsNullOrWhiteSpace(scriptName))
            errors.Add("Script name is required.");

        // TriggerType values not listed here get no data check.
        switch (type)
        {
            case TriggerType.HotKey:
                AddIfBlank(errors, triggerData, "Hotkey is required.");
                break;
            case TriggerType.Idle:
                // This uses the same positive-seconds rule as the factory. "0", "-5" or
                // non-numeric text each add one message.
                if (!double.TryParse(triggerData, out var seconds) || seconds <= 0)
                    errors.Add("Idle time must be greater than zero.");
                break;
            case TriggerType.FileChanged or TriggerType.FileCreated or TriggerType.FileDeleted or TriggerType.FileRenamed:
                // Only the path part of the parsed file data is checked here.
                if (string.IsNullOrWhiteSpace(FileTriggerData.Parse(triggerData).Path))
                    errors.Add("Folder is required.");
                break;
            case TriggerType.ProcessStarted or TriggerType.ProcessStopped:
                AddIfBlank(errors, triggerData, "Process is required.");
                break;
            case TriggerType.ClipboardText:
                AddIfBlank(errors, triggerData, "Clipboard text is required.");
                break;
        }

        return errors;
    }

    private static void AddIfBlank(
        List<string> errors,
        string value,
        string message)
    {
        if (string.IsNullOrWhiteSpace(value))
            errors.Add(message);
    }
}
