/*
 * Registers system-wide hotkeys for HotKey triggers and queues a trigger when Windows reports its
 * key press. The class is a NativeWindow. StartAsync creates its handle, parses each trigger's
 * Data with WindowsHotKey.Parse, and registers it with RegisterHotKey under a fresh id. It also
 * maps that id to the trigger, and WndProc uses this map to turn the id carried by WM_HOTKEY back
 * into a trigger for the dispatcher. DisposeAsync unregisters every mapped id before destroying
 * the handle the registrations are bound to. WindowsHotKey turns text such as "Ctrl+Shift+F5" into
 * a modifier set and one Keys value.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Infrastructure.Windows;

public sealed class WindowsHotKeyTriggerSource : NativeWindow, ITriggerSource
{
    private const int WmHotKey = 0x0312;
    private readonly Dictionary<int, TriggerDefinition> _triggersById = [];
    private TriggerCallbackDispatcher? _callbacks;
    /// <summary>
    /// Ids count up from 1000 and are not reused within an instance, so each registration has its
    /// own id.
    /// </summary>
    private int _nextId = 1000;

    public Task StartAsync(
        IEnumerable<TriggerDefinition> triggers,
        Func<TriggerDefinition, CancellationToken, Task> onTriggered,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(onTriggered);
        if (_callbacks is not null)
        {
            throw new InvalidOperationException("Hotkey triggers have already started.");
        }

        _callbacks = new TriggerCallbackDispatcher(onTriggered, cancellationToken);
        // RegisterHotKey binds each hotkey to this window, so the handle must exist first;
        // WM_HOTKEY reaches WndProc through the creating thread's message loop.
        CreateHandle(new CreateParams());
        foreach (var trigger in triggers.Where(trigger => trigger.Type == TriggerType.HotKey))
        {
            var hotKey = WindowsHotKey.Parse(trigger.Data);
            var id = _nextId++;
            // A failed registration throws partway through. Ids registered earlier in the loop
            // stay in _triggersById, so DisposeAsync still unregisters them.
            if (!RegisterHotKey(Handle, id, (uint)hotKey.Modifiers, (uint)hotKey.Key))
            {
                throw new InvalidOperationException($"Unable to register hotkey '{trigger.Data}'.");
            }

            _triggersById[id] = trigger;
        }

        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        foreach (var id in _triggersById.Keys)
        {
            // The result is ignored, so one failed unregister does not stop the rest.
            UnregisterHotKey(Handle, id);
        }

        _triggersById.Clear();
        // When StartAsync never ran, the dictionary is empty and there is no handle to destroy.
        if (Handle != IntPtr.Zero)
        {
            DestroyHandle();
        }

        return _callbacks?.DisposeAsync() ?? ValueTask.CompletedTask;
    }

    protected override void WndProc(ref Message m)
    {
        // WParam holds the id given to RegisterHotKey, which finds the trigger. Unknown ids and
        // other messages fall through to default handling.
        if (m.Msg == WmHotKey
            && _triggersById.TryGetValue(m.WParam.ToInt32(), out var trigger))
        {
            _callbacks?.Queue(trigger);
        }

        base.WndProc(ref m);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}

public sealed record WindowsHotKey(WindowsHotKeyModifiers Modifiers, Keys Key)
{
    public static WindowsHotKey Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Hotkey value is required.", nameof(value));
        }

        // "Ctrl + Shift + F5" becomes ["Ctrl", "Shift", "F5"]. Empty pieces, as from "++", are
        // dropped, so "+" alone yields no parts.
        var parts = value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            throw new ArgumentException("Hotkey value is invalid.", nameof(value));
        }

        var modifiers = WindowsHotKeyModifiers.None;
        Keys? key = null;
        foreach (var part in parts)
        {
            // Modifiers accumulate by OR, so a repeated modifier has no extra effect.
            // "Ctrl+Shift+F5" gives Control|Shift with key F5.
            if (IsModifier(part, out var modifier))
            {
                modifiers |= modifier;
                continue;
            }

            // Enum.TryParse also accepts numeric text, which becomes the Keys value with that
            // number.
            if (!Enum.TryParse(part, ignoreCase: true, out Keys parsedKey))
            {
                throw new ArgumentException($"Hotkey key '{part}' is invalid.", nameof(value));
            }

            // A later non-modifier part replaces an earlier one: "A+B" registers B.
            key = parsedKey;
        }

        // Text made only of modifiers, such as "Ctrl+Alt", is rejected here.
        return key is null
            ? throw new ArgumentException("Hotkey must include a non-modifier key.", nameof(value))
            : new WindowsHotKey(modifiers, key.Value);
    }

    private static bool IsModifier(string part, out WindowsHotKeyModifiers modifier)
    {
        // Matching is case-insensitive. Key names like "LControlKey" count as modifiers here, so
        // they are never taken as the main key.
        switch (part.ToUpperInvariant())
        {
            case "ALT":
            case "MENU":
                modifier = WindowsHotKeyModifiers.Alt;
                return true;
            case "CTRL":
            case "CONTROL":
            case "CONTROLKEY":
            case "L_CONTROLKEY":
            case "R_CONTROLKEY":
            case "LCONTROLKEY":
            case "RCONTROLKEY":
                modifier = WindowsHotKeyModifiers.Control;
                return true;
            case "SHIFT":
            case "SHIFTKEY":
            case "LSHIFTKEY":
            case "RSHIFTKEY":
                modifier = WindowsHotKeyModifiers.Shift;
                return true;
            case "WIN":
            case "LWIN":
            case "RWIN":
            case "WINDOWS":
                modifier = WindowsHotKeyModifiers.Windows;
                return true;
            default:
                modifier = WindowsHotKeyModifiers.None;
                return false;
        }
    }
}
