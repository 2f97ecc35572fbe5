using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Infrastructure.Windows;

/// <summary>
/// Fires each clipboard trigger once each time the clipboard text changes to a text that contains
/// the trigger's data, ignoring case. The text found at start is not a change.
/// </summary>
public sealed class ClipboardTriggerSource : PollingTriggerSource
{
    private readonly IClipboardTextReader _clipboard;

    public ClipboardTriggerSource(IClipboardTextReader clipboard, TimeSpan? pollInterval = null)
        : base(pollInterval)
    {
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
    }

    protected override async Task<Func<CancellationToken, Task<IReadOnlyList<TriggerDefinition>>>?> CreatePollAsync(
        IReadOnlyList<TriggerDefinition> triggers,
        CancellationToken cancellationToken)
    {
        var clipboardTriggers = triggers
            .Where(trigger => trigger.Type == TriggerType.ClipboardText && !string.IsNullOrEmpty(trigger.Data))
            .ToList();
        if (clipboardTriggers.Count == 0)
        {
            return null;
        }

        var previous = await _clipboard.GetTextAsync(cancellationToken);
        return async token =>
        {
            var text = await _clipboard.GetTextAsync(token);
            if (string.Equals(text, previous, StringComparison.Ordinal))
            {
                return [];
            }

            previous = text;
            return clipboardTriggers
                .Where(trigger => text.Contains(trigger.Data!, StringComparison.OrdinalIgnoreCase))
                .ToList();
        };
    }
}
