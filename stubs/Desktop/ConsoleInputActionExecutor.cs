/*
 * Stand-in for the Windows desktop's input (SendInput, SendKeys, the clipboard): this machine has
 * no Windows desktop, so each performed input is printed as one line to the given writer after the
 * effective delay, e.g. "input: Click 120,40" or "input: TypeText "hello"".
 */
using System.Globalization;
using Syravel.Modern.Application.Playback;
using Syravel.Modern.Domain;

namespace Syravel.Stubs.Desktop;

public sealed class ConsoleInputActionExecutor : IInputActionExecutor
{
    private readonly TextWriter _output;
    private readonly IDelayProvider _delayProvider;

    public ConsoleInputActionExecutor(TextWriter output, IDelayProvider? delayProvider = null)
    {
        _output = output ?? throw new ArgumentNullException(nameof(output));
        _delayProvider = delayProvider ?? new TaskDelayProvider();
    }

    public async Task ExecuteAsync(MacroAction action, double effectiveDelaySeconds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        await _delayProvider.DelayAsync(TimeSpan.FromSeconds(Math.Max(0, effectiveDelaySeconds)), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        var line = string.IsNullOrEmpty(action.Text)
            ? string.Create(CultureInfo.InvariantCulture, $"input: {action.Type} {action.X},{action.Y}")
            : $"input: {action.Type} \"{action.Text}\"";
        lock (_output)
        {
            _output.WriteLine(line);
            _output.Flush();
        }
    }
}
