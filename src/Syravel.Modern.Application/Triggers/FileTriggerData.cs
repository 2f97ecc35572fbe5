/*
 * Converts file-trigger data strings to a path and a subfolder flag and back. Parse accepts the
 * pipe-separated forms that ToDataString and the legacy importer write, and it includes subfolders
 * unless a flag says otherwise.
 */
namespace Syravel.Modern.Application.Triggers;

public sealed record FileTriggerData(string Path, bool IncludeSubdirectories)
{
    public static FileTriggerData Parse(string data)
    {
        if (string.IsNullOrWhiteSpace(data))
        {
            return new FileTriggerData(string.Empty, true);
        }

        var parts = data.Split('|', StringSplitOptions.TrimEntries);
        // The legacy three-part form drops its middle part: for "C:\in|create|false", Path is
        // "C:\in" and subfolders are excluded.
        if (parts.Length >= 3 && bool.TryParse(parts[2], out var includeSubdirectories))
        {
            return new FileTriggerData(parts[0], includeSubdirectories);
        }

        if (parts.Length >= 2)
        {
            if (bool.TryParse(parts[^1], out var bareIncludeSubdirectories))
            {
                return new FileTriggerData(string.Join('|', parts[..^1]), bareIncludeSubdirectories);
            }

            // This reads the form that ToDataString writes. For "C:\in|subfolders=false", Path is
            // "C:\in".
            if (parts[^1].StartsWith("subfolders=", StringComparison.OrdinalIgnoreCase) &&
                bool.TryParse(parts[^1]["subfolders=".Length..], out var subfoldersIncludeSubdirectories))
            {
                return new FileTriggerData(string.Join('|', parts[..^1]), subfoldersIncludeSubdirectories);
            }
        }

        return new FileTriggerData(data.Trim(), true);
    }

    public string ToDataString()
    {
        // Only false is written, so a path that includes subfolders is stored as the bare path.
        return IncludeSubdirectories ? Path : $"{Path}|subfolders=false";
    }
}
