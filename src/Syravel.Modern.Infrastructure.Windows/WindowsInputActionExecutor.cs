using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Syravel.Modern.Application.Playback;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Infrastructure.Windows;

public sealed class WindowsInputActionExecutor : IInputActionExecutor
{
    private const int WheelDelta = 120;
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseMoveAbsolute = 0x0001 | 0x8000 | 0x4000;
    private const uint MouseLeftDown = 0x0002;
    private const uint MouseLeftUp = 0x0004;
    private const uint MouseRightDown = 0x0008;
    private const uint MouseRightUp = 0x0010;
    private const uint MouseMiddleDown = 0x0020;
    private const uint MouseMiddleUp = 0x0040;
    private const uint MouseWheel = 0x0800;
    private const uint KeyUp = 0x0002;
    private const uint KeyUnicode = 0x0004;
    private const int VirtualScreenLeft = 76;
    private const int VirtualScreenTop = 77;
    private const int VirtualScreenWidth = 78;
    private const int VirtualScreenHeight = 79;
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    private readonly IDelayProvider _delayProvider;
    private readonly IKeyboardTextSender _keyboardTextSender;
    private readonly IClipboardTextWriter _clipboardTextWriter;
    private readonly CommandActionRunner _commandActionRunner;

    public WindowsInputActionExecutor(
        IDelayProvider delayProvider,
        IKeyboardTextSender keyboardTextSender,
        IClipboardTextWriter clipboardTextWriter,
        CommandActionRunner commandActionRunner)
    {
        _delayProvider = delayProvider ?? throw new ArgumentNullException(nameof(delayProvider));
        _keyboardTextSender = keyboardTextSender ?? throw new ArgumentNullException(nameof(keyboardTextSender));
        _clipboardTextWriter = clipboardTextWriter ?? throw new ArgumentNullException(nameof(clipboardTextWriter));
        _commandActionRunner = commandActionRunner ?? throw new ArgumentNullException(nameof(commandActionRunner));
    }

    public async Task ExecuteAsync(MacroAction action, double effectiveDelaySeconds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        await _delayProvider.DelayAsync(TimeSpan.FromSeconds(Math.Max(0, effectiveDelaySeconds)), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        var text = action.Text ?? string.Empty;
        switch (action.Type)
        {
            case MacroActionType.MouseMove:
                MoveTo(action.X, action.Y);
                break;
            case MacroActionType.MouseDown:
                Mouse(action.X, action.Y, MouseLeftDown);
                break;
            case MacroActionType.MouseUp:
                Mouse(action.X, action.Y, MouseLeftUp);
                break;
            case MacroActionType.MouseMiddleDown:
                Mouse(action.X, action.Y, MouseMiddleDown);
                break;
            case MacroActionType.MouseMiddleUp:
                Mouse(action.X, action.Y, MouseMiddleUp);
                break;
            case MacroActionType.MouseRightDown:
                Mouse(action.X, action.Y, MouseRightDown);
                break;
            case MacroActionType.MouseRightUp:
                Mouse(action.X, action.Y, MouseRightUp);
                break;
            case MacroActionType.Click:
                Mouse(action.X, action.Y, MouseLeftDown, MouseLeftUp);
                break;
            case MacroActionType.DoubleClick:
                Mouse(action.X, action.Y, MouseLeftDown, MouseLeftUp, MouseLeftDown, MouseLeftUp);
                break;
            case MacroActionType.RightClick:
                Mouse(action.X, action.Y, MouseRightDown, MouseRightUp);
                break;
            case MacroActionType.MouseMiddleClick:
                Mouse(action.X, action.Y, MouseMiddleDown, MouseMiddleUp);
                break;
            case MacroActionType.MouseWheelUp:
            case MacroActionType.MouseWheelDown:
                Wheel(action.Type, text);
                break;
            case MacroActionType.SendText:
                _keyboardTextSender.SendWait(text);
                break;
            case MacroActionType.TypeText:
                SendInputs(text.SelectMany(character => new[]
                {
                    KeyboardInput(0, character, KeyUnicode),
                    KeyboardInput(0, character, KeyUnicode | KeyUp)
                }).ToArray());
                break;
            case MacroActionType.KeyDown:
                SendInputs(KeyboardInput((ushort)WindowsVirtualKeyMapper.Parse(text), '\0', 0));
                break;
            case MacroActionType.KeyUp:
                SendInputs(KeyboardInput((ushort)WindowsVirtualKeyMapper.Parse(text), '\0', KeyUp));
                break;
            case MacroActionType.Command:
                await _commandActionRunner.RunAsync(text, cancellationToken);
                break;
            case MacroActionType.Wait:
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds > 0)
                {
                    await _delayProvider.DelayAsync(TimeSpan.FromSeconds(seconds), cancellationToken);
                }

                break;
            case MacroActionType.SetClipboardText:
                _clipboardTextWriter.SetText(text);
                break;
            case MacroActionType.FocusWindow:
                FocusWindow(text);
                break;
            case MacroActionType.FocusNextWindow:
                SendAltTab(shift: false);
                break;
            case MacroActionType.FocusPreviousWindow:
                SendAltTab(shift: true);
                break;
            case MacroActionType.WaitForPixelColor:
                await WaitForPixelColorAsync(action.X, action.Y, text, cancellationToken);
                break;
            case MacroActionType.WaitForImage:
                await WaitForImageAsync(text, cancellationToken);
                break;
            default:
                throw new NotSupportedException($"{action.Type} actions cannot be played as input.");
        }
    }

    private static void MoveTo(int x, int y)
    {
        var left = GetSystemMetrics(VirtualScreenLeft);
        var top = GetSystemMetrics(VirtualScreenTop);
        var width = Math.Max(1, GetSystemMetrics(VirtualScreenWidth) - 1);
        var height = Math.Max(1, GetSystemMetrics(VirtualScreenHeight) - 1);
        SendInputs(MouseInput(
            (int)Math.Round((x - left) * 65535.0 / width),
            (int)Math.Round((y - top) * 65535.0 / height),
            0,
            MouseMoveAbsolute));
    }

    private static void Mouse(int x, int y, params uint[] buttonFlags)
    {
        MoveTo(x, y);
        SendInputs(buttonFlags.Select(flag => MouseInput(0, 0, 0, flag)).ToArray());
    }

    private static void Wheel(MacroActionType type, string text)
    {
        var delta = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed != 0
            ? Math.Abs(parsed)
            : WheelDelta;
        SendInputs(MouseInput(0, 0, type == MacroActionType.MouseWheelUp ? delta : -delta, MouseWheel));
    }

    private static void SendAltTab(bool shift)
    {
        const ushort alt = 0x12;
        const ushort shiftKey = 0x10;
        const ushort tab = 0x09;
        var inputs = new List<Input> { KeyboardInput(alt, '\0', 0) };
        if (shift)
        {
            inputs.Add(KeyboardInput(shiftKey, '\0', 0));
        }

        inputs.Add(KeyboardInput(tab, '\0', 0));
        inputs.Add(KeyboardInput(tab, '\0', KeyUp));
        if (shift)
        {
            inputs.Add(KeyboardInput(shiftKey, '\0', KeyUp));
        }

        inputs.Add(KeyboardInput(alt, '\0', KeyUp));
        SendInputs([.. inputs]);
    }

    private static void FocusWindow(string title)
    {
        IntPtr match = IntPtr.Zero;
        EnumWindows((handle, _) =>
        {
            if (!IsWindowVisible(handle))
            {
                return true;
            }

            var builder = new StringBuilder(GetWindowTextLength(handle) + 1);
            GetWindowText(handle, builder, builder.Capacity);
            if (builder.ToString().Contains(title, StringComparison.OrdinalIgnoreCase))
            {
                match = handle;
                return false;
            }

            return true;
        }, IntPtr.Zero);

        if (match == IntPtr.Zero || !SetForegroundWindow(match))
        {
            throw new InvalidOperationException($"No visible window title contains '{title}'.");
        }
    }

    private async Task WaitForPixelColorAsync(int x, int y, string colorText, CancellationToken cancellationToken)
    {
        var expected = ColorTranslator.FromHtml(colorText.Trim()).ToArgb() & 0xFFFFFF;
        while (true)
        {
            var screen = GetDC(IntPtr.Zero);
            uint pixel;
            try
            {
                pixel = GetPixel(screen, x, y);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screen);
            }

            var rgb = (int)(((pixel & 0xFF) << 16) | (pixel & 0xFF00) | ((pixel >> 16) & 0xFF));
            if (rgb == expected)
            {
                return;
            }

            await _delayProvider.DelayAsync(PollInterval, cancellationToken);
        }
    }

    private async Task WaitForImageAsync(string imagePath, CancellationToken cancellationToken)
    {
        using var image = new Bitmap(imagePath);
        while (WindowsImageTargetResolver.FindOnScreen(image, cancellationToken) is null)
        {
            await _delayProvider.DelayAsync(PollInterval, cancellationToken);
        }
    }

    private static Input MouseInput(int dx, int dy, int data, uint flags) => new()
    {
        Type = InputMouse,
        Data = new InputUnion { Mouse = new MouseInputData { Dx = dx, Dy = dy, MouseData = data, Flags = flags } }
    };

    private static Input KeyboardInput(ushort virtualKey, char scan, uint flags) => new()
    {
        Type = InputKeyboard,
        Data = new InputUnion { Keyboard = new KeyboardInputData { VirtualKey = virtualKey, Scan = scan, Flags = flags } }
    };

    private static void SendInputs(params Input[] inputs)
    {
        if (inputs.Length > 0 && SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
        {
            throw new InvalidOperationException("Windows refused the input.");
        }
    }

    private delegate bool EnumWindowsProc(IntPtr handle, IntPtr parameter);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr handle, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr handle, IntPtr deviceContext);

    [DllImport("gdi32.dll")]
    private static extern uint GetPixel(IntPtr deviceContext, int x, int y);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)]
        public MouseInputData Mouse;

        [FieldOffset(0)]
        public KeyboardInputData Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInputData
    {
        public int Dx;
        public int Dy;
        public int MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInputData
    {
        public ushort VirtualKey;
        public char Scan;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }
}
