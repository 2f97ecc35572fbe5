/*
 * Lets only one playback run at a time: within the process through a one-slot semaphore, and
 * across processes through an exclusive handle on a shared lease file. Both entry points go
 * through RunCoreAsync, which takes the semaphore first, then the lease, runs the operation with a
 * linked token, and releases both in a finally block. Every run, whether queued or active,
 * registers its linked cancellation source so StopActive and Dispose can cancel all of them at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Syravel.Modern.Application.Execution;

/// <summary>
/// Serializes openly started and triggered playback within a process and prevents
/// concurrent Modern app processes from playing through the same owner lease.
/// </summary>
[SuppressMessage("Usage", "CA2213:Disposable fields should be disposed", Justification = "The active cancellation source is owned by its cancellable playback operation.")]
public sealed class ExecutionCoordinator : IDisposable
{
    private readonly string _leasePath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _stateLock = new();
    /// <summary>
    /// Holds the linked sources of every unfinished run, including runs still waiting for the gate
    /// or lease; guarded by _stateLock.
    /// </summary>
    private readonly HashSet<CancellationTokenSource> _runCancellations = [];
    /// <summary>
    /// Set only while a run holds both gate and lease, so IsRunning stays false for runs that are
    /// merely queued.
    /// </summary>
    private CancellationTokenSource? _activeCancellation;
    private bool _disposed;

    public ExecutionCoordinator(string leasePath)
    {
        if (string.IsNullOrWhiteSpace(leasePath))
        {
            throw new ArgumentException("Execution lease path is required.", nameof(leasePath));
        }

        _leasePath = Path.GetFullPath(leasePath);
    }

    public bool IsRunning
    {
        get
        {
            lock (_stateLock)
            {
                return _activeCancellation is not null;
            }
        }
    }

    public async Task<ExecutionRunStatus> TryRunAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken)
    {
        // Does not wait: returns Busy at once if another run in this process holds the gate or
        // another process holds the lease.
        return await RunCoreAsync(operation, waitForAvailability: false, cancellationToken);
    }

    public async Task<ExecutionRunStatus> RunQueuedAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken)
    {
        // Waits for the gate and polls for the lease until both are free or the token is
        // cancelled, so the result is Completed or Cancelled, never Busy.
        return await RunCoreAsync(operation, waitForAvailability: true, cancellationToken);
    }

    private async Task<ExecutionRunStatus> RunCoreAsync(
        Func<CancellationToken, Task> operation,
        bool waitForAvailability,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);

        using var linkedCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Registered before any waiting so that StopActive can also cancel a run that is still
        // queued.
        lock (_stateLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _runCancellations.Add(linkedCancellation);
        }

        bool enteredGate = false;
        FileStream? lease = null;
        try
        {
            enteredGate = waitForAvailability
                ? await WaitForGateAsync(linkedCancellation.Token)
                : await _gate.WaitAsync(TimeSpan.Zero, linkedCancellation.Token);
            if (!enteredGate)
            {
                return ExecutionRunStatus.Busy;
            }

            lease = waitForAvailability
                ? await AcquireLeaseAsync(linkedCancellation.Token)
                : TryAcquireLease();
            if (lease is null)
            {
                return ExecutionRunStatus.Busy;
            }

            lock (_stateLock)
            {
                _activeCancellation = linkedCancellation;
            }

            linkedCancellation.Token.ThrowIfCancellationRequested();
            await operation(linkedCancellation.Token);
            // An operation that swallows cancellation and returns normally still reports Cancelled
            // if a stop was requested while it ran.
            return linkedCancellation.IsCancellationRequested
                ? ExecutionRunStatus.Cancelled
                : ExecutionRunStatus.Completed;
        }
        catch (OperationCanceledException)
            when (linkedCancellation.IsCancellationRequested)
        {
            // Only cancellation of this run's own linked token maps to Cancelled; an
            // OperationCanceledException from another token propagates to the caller.
            return ExecutionRunStatus.Cancelled;
        }
        finally
        {
            // The active slot is cleared only if it still points at this run. The lease is closed
            // before the gate is released, so the next in-process run finds the file free.
            lock (_stateLock)
            {
                if (ReferenceEquals(_activeCancellation, linkedCancellation))
                {
                    _activeCancellation = null;
                }

                _runCancellations.Remove(linkedCancellation);
            }

            lease?.Dispose();
            if (enteredGate)
            {
                _gate.Release();
            }
        }
    }

    private async Task<bool> WaitForGateAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        return true;
    }

    private async Task<FileStream> AcquireLeaseAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);

            var lease = TryAcquireLease();
            if (lease is not null)
            {
                return lease;
            }

            // Polls every 100 ms; cancellation during the delay throws, and RunCoreAsync turns
            // that into Cancelled.
            await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
        }
    }

    public void StopActive()
    {
        CancellationTokenSource[] cancellations;
        lock (_stateLock)
        {
            cancellations = _runCancellations.ToArray();
        }

        foreach (var cancellation in cancellations)
        {
            try
            {
                cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // A completed run owns and disposes its linked cancellation source.
            }
        }
    }

    public void Dispose()
    {
        lock (_stateLock)
        {
            if (_disposed)
            {
                return;
            }

            // Setting the flag under the lock makes later runs throw ObjectDisposedException,
            // while runs already registered are cancelled next.
            _disposed = true;
        }

        StopActive();
    }

    private FileStream? TryAcquireLease()
    {
        var directory = Path.GetDirectoryName(_leasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        try
        {
            // FileShare.None makes this handle exclusive: while it is open, another process
            // opening the same path fails with IOException and gets null here. The file is created
            // if absent and is not deleted when the handle closes.
            return new FileStream(
                _leasePath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                1,
                FileOptions.Asynchronous);
        }
        catch (IOException)
        {
            return null;
        }
    }
}
