/*
 * Decides whether this process may start and whether it should notify an already running copy,
 * based on the startup request and whether it owns the primary instance.
 */
namespace Syravel.Modern.Application;

public sealed record StartupInstanceDecision(bool CanStart, bool ShouldNotifyExistingInstance);

public static class StartupInstancePolicy
{
    public static StartupInstanceDecision Decide(
        StartupPlaybackRequest startup,
        bool ownsPrimaryInstance)
    {
        ArgumentNullException.ThrowIfNull(startup);

        if (ownsPrimaryInstance)
        {
            return new StartupInstanceDecision(true, false);
        }

        // A secondary copy starts only to play a non-blank script path; otherwise it stops and
        // notifies the running copy.
        return startup.PlayOnStartup && !string.IsNullOrWhiteSpace(startup.ScriptPath)
            ? new StartupInstanceDecision(true, false)
            : new StartupInstanceDecision(false, true);
    }
}
