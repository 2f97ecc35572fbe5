/*
 * Trigger kinds: a hotkey, idle time, and file, process and clipboard-text events.
 */
namespace Syravel.Modern.Domain;

public enum TriggerType {
    HotKey = 0,
    Idle = 1,
    FileChanged = 2,
    FileCreated = 3,
    FileDeleted = 4,
    FileRenamed = 5,
    ProcessStarted = 6,
    ProcessStopped = 7,
    ClipboardText = 8,
}
