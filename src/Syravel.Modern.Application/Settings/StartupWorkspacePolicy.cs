/*
 * The last script is restored only when no explicit startup path was given,
 * PlayLastScriptOnStartup is set, and a non-blank last path is stored; an explicit path always
 * takes precedence.
 */
namespace Syravel.Modern.Application.Settings;

public static class StartupWorkspacePolicy
{
    public static bool ShouldRestorePreviousDocument(AppSettings settings, string? explicitStartupScriptPath)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return string.IsNullOrWhiteSpace(explicitStartupScriptPath)
               && settings.PlayLastScriptOnStartup
               && !string.IsNullOrWhiteSpace(settings.LastScriptPath);
    }
}
