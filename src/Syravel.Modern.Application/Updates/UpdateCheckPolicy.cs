/*
 * Never checks on an automated startup or when automatic checks are off. Otherwise it checks if no
 * check is recorded, if the last check lies in the future, or if 24 hours have passed.
 */
using Syravel.Modern.Application.Settings;

namespace Syravel.Modern.Application.Updates;

public static class UpdateCheckPolicy
{
    public static bool ShouldCheckAutomatically(
        AppSettings settings,
        DateTimeOffset now,
        bool automatedStartup)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (automatedStartup || !settings.AutomaticallyCheckForUpdates)
            return false;

        return settings.LastUpdateCheckUtc is null ||
               settings.LastUpdateCheckUtc.Value > now ||
               now - settings.LastUpdateCheckUtc.Value >= SyravelUpdateConfiguration.AutomaticCheckInterval;
    }
}
