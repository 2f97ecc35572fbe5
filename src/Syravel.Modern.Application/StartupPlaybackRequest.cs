/*
 * Turns command-line arguments into a startup request, where flags set playback and closing and
 * the first non-blank other argument becomes the script path.
 */
namespace Syravel.Modern.Application;

public sealed record StartupPlaybackRequest(
    string? ScriptPath,
    bool PlayOnStartup,
    bool CloseAfterPlayback)
{
    public static StartupPlaybackRequest Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        var play = false;
        var closeAfterPlayback = false;
        string? scriptPath = null;

        foreach (var arg in args)
        {
            if (string.Equals(arg, "--play", StringComparison.OrdinalIgnoreCase))
            {
                play = true;
            }
            else if (string.Equals(arg, "--play-and-exit", StringComparison.OrdinalIgnoreCase))
            {
                play = true;
                closeAfterPlayback = true;
            }
            else if (scriptPath is null && !string.IsNullOrWhiteSpace(arg))
            {
                scriptPath = arg;
            }
        }

        // A bare path with no flag plays and then closes, so ["a.txt"] gives ("a.txt", true,
        // true), while "--play a.txt" keeps the app open.
        if (scriptPath is not null && !play)
        {
            play = true;
            closeAfterPlayback = true;
        }

        return new StartupPlaybackRequest(scriptPath, play, closeAfterPlayback);
    }
}
