/*
 * Stand-in for the Windows desktop's input (SendInput, SendKeys, the clipboard): this machine has
 * no Windows desktop, so each performed input is printed as one line to the given writer after the
 * effective delay, e.g. "input: Click 120,40" or "input: TypeText "hello"". What is not native
 * input is done for real, as WindowsInputActionExecutor does it: Command text runs through the
 * command runner, Wait waits its seconds and SetClipboardText goes to the given clipboard.
 */
using System.Globalization;
using Syravel.Modern.Application.Playback;
using Syravel.Modern.Domain;
using Syravel.Modern.Infrastructure.Windows;

namespace Syravel.Stubs.Desktop;

public sealed class ConsoleInputActionExecutor : IInputActionExecutor
{
    private readonly TextWriter _output;
    private readonly CommandActionRunner _commandActionRunner;
    private readonly IClipboardTextWriter _clipboardTextWriter;
    private readonly IDelayProvider _delayProvider;

    public ConsoleInputActionExecutor(
        TextWriter output,
        CommandActionRunner commandActionRunner,
        IClipboardTextWriter clipboardTextWriter,
        IDelayProvider? delayProvider = null)
    {
        _output = output ?? throw new ArgumentNullException(nameof(output));
        _commandActionRunner = commandActionRunner ?? throw new ArgumentNullException(nameof(commandActionRunner));
        _clipboardTextWriter = clipboardTextWriter ?? throw new ArgumentNullException(nameof(clipboardTextWriter));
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

        var text = action.Text ?? string.Empty;
        switch (action.Type)
        {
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
        }
    }
}
