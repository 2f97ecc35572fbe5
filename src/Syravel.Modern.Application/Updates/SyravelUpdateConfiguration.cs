/*
 * Picks the preview or stable update feed address from one flag and sets a 24-hour interval
 * between automatic update checks.
 */
namespace Syravel.Modern.Application.Updates;

public static class SyravelUpdateConfiguration
{
    public static readonly Uri StableFeedUri = new("https://updates.example/updater.xml");
    public static readonly Uri PreviewFeedUri = new("https://updates.example/updater-preview.xml");
    public static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(24);

    public static Uri GetFeedUri(bool receivePreviewUpdates)
    {
        return receivePreviewUpdates ? PreviewFeedUri : StableFeedUri;
    }
}
