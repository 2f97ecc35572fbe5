/*
 * A published update: its version and where its installer is downloaded from.
 */
namespace Syravel.Modern.Application.Updates;

public sealed record UpdateManifest(Version Version, Uri DownloadUri);
