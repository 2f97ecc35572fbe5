/*
 * Stand-in for the Windows desktop's keyboard, idle time and clipboard: this machine has no
 * Windows desktop, so they are kept as files in a folder. Each line appended to keyboard.txt is one
 * key combination pressed, and fires the hotkey triggers that name it (ignoring case, spaces and
 * modifier order); the idle time is the time since keyboard.txt was last written (or since start);
 * the text of clipboard.txt is the clipboard, read by the clipboard triggers and written by
 * SetClipboardText actions.
 */
using System.Text;
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Domain;
using Syravel.Modern.Infrastructure.Windows;

namespace Syravel.Stubs.Desktop;

public sealed class DesktopFiles(string folder)
{
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    public string KeyboardPath => Path.Combine(folder, "keyboard.txt");

    public string ClipboardPath => Path.Combine(folder, "clipboard.txt");

    public ITriggerSource CreateHotKeySource(TimeSpan? pollInterval = null) => new KeyboardFileHotKeySource(this, pollInterval);

    public IIdleTimeProvider CreateIdleTimeProvider() => new FileIdleTimeProvider(this);

    public IClipboardTextReader CreateClipboardReader() => new FileClipboardText(this);

    public IClipboardTextWriter CreateClipboardWriter() => new FileClipboardText(this);

    internal static string NormalizeCombination(string? combination) => string.Join('+',
        (combination ?? string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant()
            .Split('+', StringSplitOptions.RemoveEmptyEntries)
            .Order(StringComparer.Ordinal));

    private sealed class KeyboardFileHotKeySource(DesktopFiles files, TimeSpan? pollInterval) : PollingTriggerSource(pollInterval)
    {
        protected override Task<Func<CancellationToken, Task<IReadOnlyList<TriggerDefinition>>>?> CreatePollAsync(
            IReadOnlyList<TriggerDefinition> triggers,
            CancellationToken cancellationToken)
        {
            var hotKeys = triggers.Where(trigger => trigger.Type == TriggerType.HotKey).ToList();
            if (hotKeys.Count == 0)
                return Task.FromResult<Func<CancellationToken, Task<IReadOnlyList<TriggerDefinition>>>?>(null);

            var offset = File.Exists(files.KeyboardPath) ? new FileInfo(files.KeyboardPath).Length : 0;
            return Task.FromResult<Func<CancellationToken, Task<IReadOnlyList<TriggerDefinition>>>?>(async token =>
            {
                if (!File.Exists(files.KeyboardPath))
                    return [];

                var bytes = await File.ReadAllBytesAsync(files.KeyboardPath, token);
                if (bytes.Length < offset)
                    offset = 0;
                var end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
                if (end <= offset)
                    return [];

                var pressed = Encoding.UTF8.GetString(bytes, (int)offset, end - (int)offset)
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(NormalizeCombination);
                offset = end;
                return pressed
                    .SelectMany(combination => hotKeys.Where(trigger => NormalizeCombination(trigger.Data) == combination))
                    .ToList();
            });
        }
    }

    private sealed class FileIdleTimeProvider(DesktopFiles files) : IIdleTimeProvider
    {
        public TimeSpan GetIdleTime()
        {
            var lastInput = File.Exists(files.KeyboardPath) ? File.GetLastWriteTimeUtc(files.KeyboardPath) : DateTime.MinValue;
            return DateTime.UtcNow - (lastInput > files._startedUtc ? lastInput : files._startedUtc);
        }
    }

    private sealed class FileClipboardText(DesktopFiles files) : IClipboardTextReader, IClipboardTextWriter
    {
        public async Task<string> GetTextAsync(CancellationToken cancellationToken) =>
            File.Exists(files.ClipboardPath) ? await File.ReadAllTextAsync(files.ClipboardPath, cancellationToken) : string.Empty;

        public void SetText(string text) => File.WriteAllText(files.ClipboardPath, text);
    }
}
