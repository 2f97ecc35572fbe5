/*
 * Stand-in for the global keyboard-hook library Gma.System.MouseKeyHook, which is not served. A
 * global hook is a device of the host, so here KeyDown and KeyUp are raised for the keys pressed
 * in the program's own windows: an application message filter watches their key-down and key-up
 * messages. A low-level hook reports which Shift, Control or Alt key was pressed; window messages
 * do not tell, so these are reported as the left keys, the ones the fixed shortcuts name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    public interface IKeyboardMouseEvents : IDisposable
    {
        event KeyEventHandler KeyDown;
        event KeyEventHandler KeyUp;
    }

    public static class Hook
    {
        public static IKeyboardMouseEvents GlobalEvents()
        {
            return new ApplicationKeyEvents();
        }
    }

    /// <summary>
    /// Raises the hook's events from the key messages of the application's own windows.
    /// </summary>
    public sealed class ApplicationKeyEvents : IKeyboardMouseEvents, IMessageFilter
    {
        private const int WmKeyDown = 0x0100;
        private const int WmKeyUp = 0x0101;
        private const int WmSysKeyDown = 0x0104;
        private const int WmSysKeyUp = 0x0105;

        public ApplicationKeyEvents()
        {
            Application.AddMessageFilter(this);
        }

        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;

        public bool PreFilterMessage(ref Message m)
        {
            var handler = m.Msg == WmKeyDown || m.Msg == WmSysKeyDown ? KeyDown
                : m.Msg == WmKeyUp || m.Msg == WmSysKeyUp ? KeyUp
                : null;
            if (handler != null)
            {
                var key = ToLeftKey((Keys)((long)m.WParam & 0xFFFF));
                handler(this, new KeyEventArgs(key));
            }

            return false;
        }

        public void Dispose()
        {
            Application.RemoveMessageFilter(this);
        }

        private static Keys ToLeftKey(Keys key)
        {
            switch (key)
            {
                case Keys.ShiftKey:
                    return Keys.LShiftKey;
                case Keys.ControlKey:
                    return Keys.LControlKey;
                case Keys.Menu:
                    return Keys.LMenu;
                default:
                    return key;
            }
        }
    }

    /// <summary>
    /// A key with its chord of modifier keys, written as text like "Control+Shift+R".
    /// </summary>
    public sealed class Combination
    {
        private Combination(Keys triggerKey, IEnumerable<Keys> chord)
        {
            TriggerKey = triggerKey;
            Chord = chord.Distinct().OrderBy(key => key).ToArray();
        }

        public Keys TriggerKey { get; }

        public IEnumerable<Keys> Chord { get; }

        public static Combination FromString(string trigger)
        {
            var parts = trigger.Split('+').Select(part => part.Trim()).ToArray();
            var keys = parts.Select(part => (Keys)Enum.Parse(typeof(Keys), part, true)).ToArray();
            return new Combination(keys[keys.Length - 1], keys.Take(keys.Length - 1));
        }

        public override bool Equals(object obj)
        {
            var other = obj as Combination;
            return other != null && other.TriggerKey == TriggerKey && other.Chord.SequenceEqual(Chord);
        }

        public override int GetHashCode()
        {
            return Chord.Aggregate((int)TriggerKey, (hash, key) => (hash * 397) ^ (int)key);
        }

        public override string ToString()
        {
            return string.Join("+", Chord.Concat(new[] { TriggerKey }));
        }
    }
}
