/*
 * Tells workflow packages from scripts by content: a zip archive holding a manifest.json entry is
 * a workflow package. Missing, unreadable or non-zip files are not.
 */
using System.IO.Compression;

namespace Syravel.Modern.Application.Scripting;

public static class ScriptFileFormatDetector
{
    public static bool IsWorkflowPackagePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        try
        {
            using var archive = ZipFile.OpenRead(path);
            return archive.Entries.Any(entry => entry.FullName.Equals("manifest.json", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
