/*
 * The legal notice shows only on a non-automated startup whose stored presented version differs,
 * by ordinal comparison, from CurrentNoticeVersion.
 */
namespace Syravel.Modern.Application.Settings;

public static class LegalNoticePolicy
{
    /// <summary>
    /// Changing this value makes users who saw an earlier notice see it again.
    /// </summary>
    public const string CurrentNoticeVersion = "3.0";

    public static bool ShouldPresent(AppSettings settings, bool automatedStartup)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A null stored version never equals the constant, so it always triggers the notice.
        return !automatedStartup
               && !string.Equals(
                   settings.PresentedLegalNoticeVersion,
                   CurrentNoticeVersion,
                   StringComparison.Ordinal);
    }
}
