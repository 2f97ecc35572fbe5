/*
 * The modern program's start: the data folder under the user's application data, the legacy
 * program's folder beside it, and the desktop input of this platform (Windows input in the
 * net10.0-windows build, the desktop stand-in in the net10.0 build).
 */
using Syravel.Modern.Application.Playback;
#if WINDOWS
using Syravel.Modern.Infrastructure.Windows;
#else
using Syravel.Stubs.Desktop;
#endif

namespace Syravel.Modern;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
#if WINDOWS
        IInputActionExecutor input = new WindowsInputActionExecutor(
            new TaskDelayProvider(),
            new WindowsKeyboardTextSender(),
            new WindowsClipboard(),
            new CommandActionRunner(new ProcessCommandRunner(), TimeSpan.FromMinutes(5)));
#else
        IInputActionExecutor input = new ConsoleInputActionExecutor(Console.Out);
#endif
        var app = new SyravelModernApp(
            Path.Combine(applicationData, "Syravel Modern"),
            Path.Combine(applicationData, "syravel"),
            input,
            Console.In,
            Console.Out);
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            app.StopActivePlayback();
        };
        return await app.RunAsync(args, CancellationToken.None);
    }
}
