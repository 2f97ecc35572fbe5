/*
 * Converts a WorkflowPackage to and from zip bytes that hold a JSON manifest, a JSON workflow
 * definition and asset files under an assets folder. Both directions enforce the same limits: an
 * entry count, a size cap for each JSON part and each asset, and a running total of uncompressed
 * content. Serialize checks every limit before it builds the archive. Deserialize checks the entry
 * count and duplicate names first, and validates the manifest before it reads the workflow and
 * assets. Archive, JSON and argument errors come out as ScriptFormatException, and errors already
 * of that type pass through unchanged.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syravel.Modern.Application.Scripting;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Workflows;

public sealed class WorkflowPackageSerializer
{
    private const string ManifestEntryName = "manifest.json";
    private const string WorkflowEntryName = "workflow.json";
    private const string AssetPrefix = "assets/";
    private const string PackageFormat = "syravel3";
    private const int MaximumEntryCount = 512;
    private const long MaximumWorkflowBytes = 5L * 1024 * 1024;
    private const long MaximumAssetBytes = 25L * 1024 * 1024;
    /// <summary>
    /// Limits the sum of the uncompressed sizes of all entries, not the compressed package size.
    /// 100 MiB is 104,857,600 bytes.
    /// </summary>
    private const long MaximumPackageContentBytes = 100L * 1024 * 1024;
    private const int MaximumJsonDepth = 96;
    /// <summary>
    /// Both directions share these options, so names, enum text and nesting depth match between
    /// what is written and what is read. Enums are stored as names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        MaxDepth = MaximumJsonDepth,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public byte[] Serialize(WorkflowPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        try
        {
            // The two extra entries are the manifest and the workflow, so at most 510 assets fit.
            if (package.Assets.Count + 2 > MaximumEntryCount)
                throw new ScriptFormatException($"Workflow package contains more than {MaximumEntryCount} entries.");
            var manifest = SerializeJsonEntry(
                ManifestEntryName,
                new WorkflowPackageManifest(PackageFormat, WorkflowDefinition.CurrentSchemaVersion, WorkflowEntryName),
                MaximumWorkflowBytes);
            var workflow = SerializeJsonEntry(
                WorkflowEntryName,
                package.Workflow,
                MaximumWorkflowBytes);
            // The total is widened to long so it cannot overflow int. For example, a 5 MiB
            // workflow and four 24 MiB assets each pass their own limits, but the total reaches
            // 101 MiB on the fourth asset and is rejected.
            var totalContentBytes = (long)manifest.Length + workflow.Length;
            EnsurePackageContentLimit(totalContentBytes);
            foreach (var (name, bytes) in package.Assets)
            {
                if (bytes.Length > MaximumAssetBytes)
                    throw new ScriptFormatException($"Workflow asset '{name}' exceeds the {MaximumAssetBytes} byte limit.");
                totalContentBytes += bytes.Length;
                EnsurePackageContentLimit(totalContentBytes);
            }

            using var stream = new MemoryStream();
            // The archive is disposed before the stream is copied because the zip central
            // directory is written on disposal. leaveOpen keeps the MemoryStream usable after
            // that.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                WriteEntry(archive, ManifestEntryName, manifest);
                WriteEntry(archive, WorkflowEntryName, workflow);
                // Assets are written in name order, so the same package always yields entries in
                // the same order.
                foreach (var (name, bytes) in package.Assets.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
                    WriteEntry(archive, AssetPrefix + WorkflowAssetPath.Normalize(name), bytes);
            }
            return stream.ToArray();
        }
        catch (ScriptFormatException)
        {
            throw;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or NotSupportedException or ArgumentException)
        {
            throw new ScriptFormatException("Syravel 3 workflow package could not be serialized.", ex);
        }
    }

    public WorkflowPackage Deserialize(byte[] packageBytes)
    {
        ArgumentNullException.ThrowIfNull(packageBytes);
        try
        {
            using var stream = new MemoryStream(packageBytes, writable: false);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            if (archive.Entries.Count > MaximumEntryCount)
                throw new ScriptFormatException($"Workflow package contains more than {MaximumEntryCount} entries.");
            // Runs before any GetRequiredEntry call. Otherwise SingleOrDefault would throw
            // InvalidOperationException on a repeated name, which the catch below does not
            // convert.
            EnsureUniqueEntries(archive.Entries);
            var manifestEntry = GetRequiredEntry(archive, ManifestEntryName);
            var manifest = ReadJsonEntry<WorkflowPackageManifest>(manifestEntry, MaximumWorkflowBytes);
            // The manifest values must match exactly, including case, while entry lookups ignore
            // case.
            if (!string.Equals(manifest.Format, PackageFormat, StringComparison.Ordinal) ||
                manifest.SchemaVersion != WorkflowDefinition.CurrentSchemaVersion ||
                !string.Equals(manifest.WorkflowEntry, WorkflowEntryName, StringComparison.Ordinal))
                throw new ScriptFormatException("Workflow package manifest is not supported.");

            var workflow = ReadJsonEntry<WorkflowDefinition>(
                GetRequiredEntry(archive, manifest.WorkflowEntry),
                MaximumWorkflowBytes);
            var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // The starting total uses the uncompressed lengths the archive reports for the
            // manifest and workflow entries.
            var totalContentBytes = manifestEntry.Length + GetRequiredEntry(archive, manifest.WorkflowEntry).Length;
            EnsurePackageContentLimit(totalContentBytes);
            foreach (var entry in archive.Entries)
            {
                // Directory entries, such as a bare assets/ folder, are skipped. Any other entry
                // outside the assets prefix rejects the whole package.
                if (entry.FullName.Equals(ManifestEntryName, StringComparison.OrdinalIgnoreCase) ||
                    entry.FullName.Equals(WorkflowEntryName, StringComparison.OrdinalIgnoreCase) ||
                    entry.FullName.EndsWith('/'))
                    continue;
                if (!entry.FullName.StartsWith(AssetPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new ScriptFormatException($"Workflow package contains unexpected entry '{entry.FullName}'.");
                if (entry.Length > MaximumAssetBytes)
                {
                    throw new ScriptFormatException(
                        $"Workflow asset '{entry.FullName}' exceeds the {MaximumAssetBytes} byte limit.");
                }
                // The total is checked against the reported length before the entry is
                // decompressed.
                totalContentBytes += entry.Length;
                EnsurePackageContentLimit(totalContentBytes);
                // The prefix is removed before normalizing, so assets/img/a.png is stored under
                // the normalized form of img/a.png. Two entries that normalize to the same key
                // make Add throw ArgumentException, which is reported as an invalid package.
                var name = WorkflowAssetPath.Normalize(entry.FullName[AssetPrefix.Length..]);
                assets.Add(name, ReadEntryBytes(entry, MaximumAssetBytes));
            }
            return new WorkflowPackage(workflow, assets);
        }
        catch (ScriptFormatException)
        {
            throw;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or NotSupportedException or ArgumentException)
        {
            throw new ScriptFormatException("Syravel 3 workflow package is invalid.", ex);
        }
    }

    private static byte[] SerializeJsonEntry<T>(string entryName, T value, long maximumBytes)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        if (bytes.Length > maximumBytes)
            throw new ScriptFormatException($"Workflow package entry '{entryName}' exceeds its size limit.");
        return bytes;
    }

    private static void WriteEntry(ZipArchive archive, string entryName, byte[] bytes)
    {
        using var output = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        output.Write(bytes);
    }

    private static T ReadJsonEntry<T>(ZipArchiveEntry entry, long maximumBytes)
    {
        // A JSON null literal deserializes to null and is reported as an empty entry.
        return JsonSerializer.Deserialize<T>(ReadEntryBytes(entry, maximumBytes), Options) ??
            throw new ScriptFormatException($"Workflow package entry '{entry.FullName}' is empty.");
    }

    private static byte[] ReadEntryBytes(ZipArchiveEntry entry, long maximumBytes)
    {
        // The reported length is checked before the entry is opened, and the decompressed length
        // is checked again after copying, because the bytes produced need not match the header
        // value.
        if (entry.Length > maximumBytes)
            throw new ScriptFormatException($"Workflow package entry '{entry.FullName}' exceeds its size limit.");
        using var input = entry.Open();
        // The starting capacity comes from the reported length, capped to fit the int that
        // MemoryStream takes.
        using var output = new MemoryStream((int)Math.Min(entry.Length, int.MaxValue));
        input.CopyTo(output);
        if (output.Length > maximumBytes)
            throw new ScriptFormatException($"Workflow package entry '{entry.FullName}' exceeds its size limit.");
        return output.ToArray();
    }

    private static ZipArchiveEntry GetRequiredEntry(ZipArchive archive, string entryName)
    {
        return archive.Entries.SingleOrDefault(
                   entry => entry.FullName.Equals(entryName, StringComparison.OrdinalIgnoreCase)) ??
            throw new ScriptFormatException($"Workflow package is missing '{entryName}'.");
    }

    private static void EnsureUniqueEntries(IEnumerable<ZipArchiveEntry> entries)
    {
        // Names are grouped without regard to case, so Assets/A.png and assets/a.png count as
        // duplicates.
        var duplicate = entries.GroupBy(entry => entry.FullName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
            throw new ScriptFormatException($"Workflow package contains duplicate entry '{duplicate.Key}'.");
    }

    private static void EnsurePackageContentLimit(long totalContentBytes)
    {
        if (totalContentBytes > MaximumPackageContentBytes)
        {
            throw new ScriptFormatException(
                $"Workflow package content exceeds the {MaximumPackageContentBytes} byte limit.");
        }
    }

    /// <summary>
    /// Written with format syravel3, schema version 3 and workflow.json as the workflow entry.
    /// The same three values are checked on reading.
    /// </summary>
    private sealed record WorkflowPackageManifest(string Format, int SchemaVersion, string WorkflowEntry);
}
