/*
 * Holds both versions; an update is available only when AvailableUpdate is set.
 */
namespace Syravel.Modern.Application.Updates;

public sealed record UpdateCheckResult(
    Version CurrentVersion,
    Version PublishedVersion,
    UpdateManifest? AvailableUpdate)
{
    public bool IsUpdateAvailable => AvailableUpdate is not null;
}
