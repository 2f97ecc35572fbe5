/*
 * Starts a downloaded installer after checking that it is an existing .exe. Before starting it,
 * the file gets a Zone.Identifier alternate data stream with ZoneId=3, the Internet zone, plus the
 * source URL. The marking is best-effort: IO, access and unsupported-stream errors are swallowed,
 * so a volume without alternate streams still launches. The installer runs through the shell from
 * its own directory, and a null process result is reported as an exception.
 */
using System.Diagnostics;
using System.Text;

namespace Syravel.Modern.Infrastructure.Windows;

public static class WindowsUpdateInstallerLauncher
{
    public static void Launch(string installerPath, Uri sourceUri)
    {
        if (string.IsNullOrWhiteSpace(installerPath))
        {
            throw new ArgumentException("The update installer path is required.", nameof(installerPath));
        }

        ArgumentNullException.ThrowIfNull(sourceUri);

        var fullPath = Path.GetFullPath(installerPath);
        // A file that exists but is not an .exe is reported with the same FileNotFoundException as
        // a missing file.
        if (!File.Exists(fullPath) || !string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new FileNotFoundException("The verified update installer could not be found.", fullPath);
        }

        // Runs before Process.Start so the zone mark is already in place when the shell opens the
        // file.
        TryMarkAsInternetDownload(fullPath, sourceUri);

        var startInfo = new ProcessStartInfo
        {
            FileName = fullPath,
            WorkingDirectory = Path.GetDirectoryName(fullPath) ?? Environment.CurrentDirectory,
            UseShellExecute = true
        };

        if (Process.Start(startInfo) is null)
        {
            throw new InvalidOperationException("Windows did not start the update installer.");
        }
    }

    private static void TryMarkAsInternetDownload(string filePath, Uri sourceUri)
    {
        try
        {
            // GetLeftPart(UriPartial.Path) drops the query string and fragment, so only scheme,
            // host and path are recorded in the stream.
            var sourceUrl = sourceUri.GetLeftPart(UriPartial.Path);
            var content = $"[ZoneTransfer]\r\nZoneId=3\r\nHostUrl={sourceUrl}\r\n";
            File.WriteAllText(filePath + ":Zone.Identifier", content, new UTF8Encoding(false));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (NotSupportedException)
        {
        }
    }
}
