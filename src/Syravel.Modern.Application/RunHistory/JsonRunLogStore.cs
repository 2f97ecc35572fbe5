/*
 * Keeps run history as a JSON array of snapshots, newest first and capped at a maximum count.
 * Every read and append first takes a per-path semaphore shared by all instances in the process,
 * then an exclusive lock file beside the data file, which other processes retry for. An append
 * reads the current list under both locks, prepends the new run, trims, and writes a temporary
 * file that is moved over the data file. Unreadable JSON counts as an empty history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Syravel.Modern.Application.RunHistory;

public sealed class JsonRunLogStore : IRunLogStore
{
    /// <summary>
    /// Pause between attempts to open the lock file while another holder has it open.
    /// </summary>
    private const int LockRetryDelayMilliseconds = 25;
    private const int SharingViolationErrorCode = 32;
    private const int LockViolationErrorCode = 33;
    /// <summary>
    /// Guards Locks, which is static so every instance pointing at the same file shares one
    /// semaphore.
    /// </summary>
    private static readonly object LocksSync = new();
    private static readonly Dictionary<string, SemaphoreSlim> Locks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Property names are written in camelCase and enums as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _filePath;
    private readonly int _maxEntries;

    public JsonRunLogStore(string filePath, int maxEntries = 100)
    {
        _filePath = string.IsNullOrWhiteSpace(filePath)
            ? throw new ArgumentException("Run log file path is required.", nameof(filePath))
            : filePath;
        // Values below one become one, so the store always keeps at least the newest run; for
        // example, 0 gives 1.
        _maxEntries = Math.Max(1, maxEntries);
    }

    public async Task<IReadOnlyList<RunLogSnapshot>> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath))
        {
            return [];
        }

        var fileLock = GetFileLock(_filePath);
        await fileLock.WaitAsync(cancellationToken);
        try
        {
            // Taken after the semaphore; the lock file stays held until this stream is disposed at
            // the end of the try block.
            await using var crossProcessLock = await AcquireCrossProcessLockAsync(cancellationToken);
            return await LoadCoreAsync(cancellationToken);
        }
        finally
        {
            fileLock.Release();
        }
    }

    public async Task AppendAsync(RunLog run, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);

        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var fileLock = GetFileLock(_filePath);
        await fileLock.WaitAsync(cancellationToken);
        try
        {
            // Holding both locks across the read and the write stops concurrent appends from
            // losing each other's entries.
            await using var crossProcessLock = await AcquireCrossProcessLockAsync(cancellationToken);
            var current = await LoadCoreAsync(cancellationToken);
            // With a cap of 3 and stored [B, C, D], appending A yields [A, B, C].
            var nextSnapshots = new[] { RunLogSnapshot.FromRunLog(run) }
                .Concat(current)
                .Take(_maxEntries)
                .ToList();

            var temporaryPath = $"{_filePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                await using (var stream = File.Create(temporaryPath))
                {
                    await JsonSerializer.SerializeAsync(stream, nextSnapshots, Options, cancellationToken);
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Replaces the data file with the complete new content in one move, so readers
                // never see a half-written file.
                File.Move(temporaryPath, _filePath, true);
            }
            finally
            {
                // Removes the temporary file if the write or move failed; errors here are
                // swallowed so they cannot hide the original exception.
                TryDeleteTemporaryFile(temporaryPath);
            }
        }
        finally
        {
            fileLock.Release();
        }
    }

    private async Task<IReadOnlyList<RunLogSnapshot>> LoadCoreAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath))
        {
            return [];
        }

        try
        {
            await using var stream = File.OpenRead(_filePath);
            var snapshots = await JsonSerializer.DeserializeAsync<List<RunLogSnapshot>>(stream, Options, cancellationToken);
            return Normalize(snapshots);
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private async Task<FileStream> AcquireCrossProcessLockAsync(CancellationToken cancellationToken)
    {
        // FileShare.None makes any second open of this path fail until the holder closes its
        // handle.
        var lockFilePath = Path.GetFullPath(_filePath) + ".lock";
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return File.Open(lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException exception) when (IsLockContention(exception))
            {
                await Task.Delay(LockRetryDelayMilliseconds, cancellationToken);
            }
        }
    }

    private static bool IsLockContention(IOException exception) =>
        (exception.HResult & 0xFFFF) is SharingViolationErrorCode or LockViolationErrorCode;

    private static void TryDeleteTemporaryFile(string filePath)
    {
        try
        {
            File.Delete(filePath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Drops null elements and reapplies the cap, so a file written under a larger cap is trimmed
    /// on load; a null list becomes empty.
    /// </summary>
    private IReadOnlyList<RunLogSnapshot> Normalize(IReadOnlyList<RunLogSnapshot>? logs) =>
        logs?.Where(log => log is not null)
            .Take(_maxEntries)
            .ToList() ?? [];

    private static SemaphoreSlim GetFileLock(string filePath)
    {
        // Keyed by full path, compared case-insensitively, so different spellings of one file
        // share a semaphore.
        var key = Path.GetFullPath(filePath);
        lock (LocksSync)
        {
            if (!Locks.TryGetValue(key, out var semaphore))
            {
                semaphore = new SemaphoreSlim(1, 1);
                Locks[key] = semaphore;
            }

            return semaphore;
        }
    }
}
