using System.Windows.Forms;
using Syravel.Modern.Application.Triggers;

namespace Syravel.Modern.Infrastructure.Windows;

public sealed class WindowsClipboard : IClipboardTextWriter, IClipboardTextReader
{
    public Task<string> GetTextAsync(CancellationToken cancellationToken)
    {
        var text = string.Empty;
        RunOnStaThread(() => text = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty);
        return Task.FromResult(text);
    }

    public void SetText(string text) => RunOnStaThread(() =>
    {
        if (string.IsNullOrEmpty(text))
        {
            Clipboard.Clear();
        }
        else
        {
            Clipboard.SetText(text);
        }
    });

    private static void RunOnStaThread(Action action)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null)
        {
            throw new InvalidOperationException("The clipboard could not be used.", failure);
        }
    }
}

public sealed class WindowsKeyboardTextSender : IKeyboardTextSender
{
    public void SendWait(string keys) => SendKeys.SendWait(keys);
}
