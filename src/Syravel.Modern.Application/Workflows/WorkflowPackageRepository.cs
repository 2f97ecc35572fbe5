/*
 * Reads and writes workflow package files on disk, and hands the byte-level work to a
 * WorkflowPackageSerializer, which is created with defaults when none is given.
 */
namespace Syravel.Modern.Application.Workflows;

public sealed class WorkflowPackageRepository
{
    private readonly WorkflowPackageSerializer _serializer;

    public WorkflowPackageRepository(WorkflowPackageSerializer? serializer = null)
    {
        _serializer = serializer ?? new WorkflowPackageSerializer();
    }

    public async Task<WorkflowPackage> LoadAsync(string filePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Workflow package path is required.", nameof(filePath));
        return _serializer.Deserialize(await File.ReadAllBytesAsync(filePath, cancellationToken));
    }

    public async Task SaveAsync(
        string filePath,
        WorkflowPackage package,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Workflow package path is required.", nameof(filePath));
        ArgumentNullException.ThrowIfNull(package);

        var fullPath = Path.GetFullPath(filePath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // The bytes go to a sibling file with a random suffix, which is then moved over the
        // target, so a failed or cancelled write leaves any existing package untouched.
        var temporaryPath = $"{fullPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, _serializer.Serialize(package), cancellationToken);
            // Checked again after the write, so a late cancellation does not replace the target
            // file.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary file is gone and this delete does nothing.
                // IO and access errors are ignored so they cannot hide the exception that led
                // here.
                File.Delete(temporaryPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
