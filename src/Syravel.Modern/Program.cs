/*
 * The modern program's start: the data folder under the user's application data, the legacy
 * program's folder beside it, and the desktop input and trigger sources of this platform (Windows
 * in the net10.0-windows build; in the net10.0 build the desktop stand-in, whose files lie in the
 * folder named by SYRAVEL_DESKTOP or in the data folder's "desktop" subfolder).
 */
using Syravel.Modern.Application.Playback;
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Infrastructure.Windows;
#if !WINDOWS
using Syravel.Stubs.Desktop;
#endif

namespace Syravel.Modern;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        var dataFolder = Path.Combine(applicationData, "Syravel Modern");
#if WINDOWS
        var clipboard = new WindowsClipboard();
        IInputActionExecutor input = new WindowsInputActionExecutor(
            new TaskDelayProvider(),
            new WindowsKeyboardTextSender(),
            clipboard,
            new CommandActionRunner(new ProcessCommandRunner(), TimeSpan.FromMinutes(5)));
        Func<IReadOnlyList<ITriggerSource>> triggerSources = () =>
        [
            new StaThreadTriggerSource(() => new WindowsHotKeyTriggerSource()),
            new WindowsIdleTriggerSource(),
            new WindowsFileTriggerSource(),
            new ProcessTriggerSource(),
            new ClipboardTriggerSource(clipboard)
        ];
#else
        var desktop = new DesktopFiles(Directory.CreateDirectory(
            Environment.GetEnvironmentVariable("SYRAVEL_DESKTOP") ?? Path.Combine(dataFolder, "desktop")).FullName);
        IInputActionExecutor input = new ConsoleInputActionExecutor(
            Console.Out,
            new CommandActionRunner(new ProcessCommandRunner(), TimeSpan.FromMinutes(5)),
            desktop.CreateClipboardWriter());
        Func<IReadOnlyList<ITriggerSource>> triggerSources = () =>
        [
            desktop.CreateHotKeySource(),
            new WindowsIdleTriggerSource(idleTimeProvider: desktop.CreateIdleTimeProvider()),
            new WindowsFileTriggerSource(),
            new ProcessTriggerSource(),
            new ClipboardTriggerSource(desktop.CreateClipboardReader())
        ];
#endif
        var app = new SyravelModernApp(
            dataFolder,
            Path.Combine(applicationData, "syravel"),
            input,
#if WINDOWS
            new HybridWindowsWorkflowTargetResolver(),
#else
            new CoordinateTargetResolver(),
#endif
            triggerSources,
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
