/*
 * Normalizes a relative asset path to forward slashes with surrounding whitespace trimmed, and
 * throws ArgumentException for blank, rooted, colon-bearing or dot-segment paths.
 */
namespace Syravel.Modern.Application.Workflows;

internal static class WorkflowAssetPath
{
  public static string Normalize(string path)
  {
    if (string.IsNullOrWhiteSpace(path))
    {
      throw new ArgumentException("Workflow asset path is required.", nameof(path));
    }

    var normalized = path.Replace('\\', '/').Trim();

    // Empty segments catch doubled or trailing slashes, such as 'a//b' or 'a/'.
    if (normalized.StartsWith('/')
        || normalized.Contains(':')
        || normalized.Split('/').Any(segment => segment is "" or "." or ".."))
    {
      throw new ArgumentException($"Workflow asset path '{path}' is not safe.", nameof(path));
    }

    return normalized;
  }
}
