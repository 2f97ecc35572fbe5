/*
 * Runs the trigger system. StartAsync indexes the bindings by trigger name, links a lifetime
 * cancellation source to the caller's token, and starts every source with a callback. When a
 * source fires, the callback finds the binding and starts a tracked background playback that runs
 * the script RepeatCount times. DisposeAsync cancels, disposes the sources, waits for the
 * playbacks it captured, and then reports source failures together. Shared state is guarded by
 * _stateLock, and StartAsync can succeed only once.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public sealed class TriggerEngine : IAsyncDisposable
{
    private readonly object _stateLock = new();
    private readonly IReadOnlyList<ITriggerSource> _sources;
    private readonly ITriggeredBindingPlayer _player;
    /// <summary>
    /// Holds the completion tasks of running playbacks. They are added in PlayTriggeredScriptAsync
    /// and removed in PlayTrackedAsync, always under the lock, so the snapshot DisposeAsync takes
    /// is consistent.
    /// </summary>
    private readonly HashSet<Task> _playbacks = [];
    private IReadOnlyDictionary<string, TriggerBinding>
        _bindingsByName = new Dictionary<string, TriggerBinding>(
            StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays null until StartAsync. Once it is non-null the engine counts as started, and a second
    /// start throws.
    /// </summary>
    private CancellationTokenSource? _lifetimeCancellation;
    /// <summary>
    /// Cached so that repeated or concurrent DisposeAsync calls share one shutdown and see the same
    /// outcome.
    /// </summary>
    private Task? _disposeTask;
    private bool _disposed;

    public TriggerEngine(
        IEnumerable<ITriggerSource> sources,
        ITriggeredScriptPlayer player)
        : this(sources, new TriggeredScriptBindingPlayer(player))
    {
    }

    public TriggerEngine(
        IEnumerable<ITriggerSource> sources,
        ITriggeredBindingPlayer player)
    {
        ArgumentNullException.ThrowIfNull(sources);
        _sources = sources.ToList();
        _player = player ?? throw new ArgumentNullException(nameof(player));
    }

    public event EventHandler<TriggerPlaybackFailedEventArgs>? PlaybackFailed;

    public async Task StartAsync(
        IEnumerable<TriggerBinding> bindings,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bindings);

        lock (_stateLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_lifetimeCancellation is not null)
                throw new InvalidOperationException("Triggers have already started.");

            // If two trigger names differ only by case, ToDictionary throws here, before the
            // lifetime source is set, so the engine stays unstarted.
            _bindingsByName = bindings.ToDictionary(
                binding => binding.Trigger.Name,
                StringComparer.OrdinalIgnoreCase);
            _lifetimeCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
        }

        var triggers = _bindingsByName.Values.Select(binding => binding.Trigger).ToList();

        try
        {
            foreach (var source in _sources)
            {
                // Sources start one after another and all receive the same trigger list. If one
                // throws, the engine disposes everything, including sources already started, and
                // the original exception is rethrown. After that the engine cannot be restarted.
                await source.StartAsync(
                    triggers,
                    PlayTriggeredScriptAsync,
                    _lifetimeCancellation.Token);
            }
        }
        catch
        {
            try
            {
                await DisposeAsync();
            }
            catch (AggregateException)
            {
                // A source that also fails to stop does not hide the start failure rethrown below.
            }

            throw;
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_stateLock)
        {
            if (_disposeTask is null)
            {
                _disposed = true;
                // _disposed is set under the same lock as the snapshot. As a result,
                // PlayTriggeredScriptAsync adds no new playbacks that the snapshot would miss.
                _disposeTask = DisposeCoreAsync([.. _playbacks]);
            }

            return new ValueTask(_disposeTask);
        }
    }

    private async Task DisposeCoreAsync(Task[] playbacks)
    {
        var failures = new List<Exception>();

        // Cancellation comes first, so running playbacks and sources see it before the sources are
        // disposed.
        if (_lifetimeCancellation is not null)
        {
            try
            {
                await _lifetimeCancellation.CancelAsync();
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }

        // Every source is disposed even if an earlier one failed. The errors are collected instead
        // of stopping the loop.
        foreach (var source in _sources)
        {
            try
            {
                await source.DisposeAsync();
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }

        // These tasks only ever get TrySetResult, so waiting on them does not throw.
        await Task.WhenAll(playbacks);
        // The source is disposed only after the playbacks that linked to its token have finished.
        _lifetimeCancellation?.Dispose();

        // Failures are raised only after all cleanup has run. The exception is stored in
        // _disposeTask, so every later DisposeAsync call observes it.
        if (failures.Count > 0)
        {
            throw new AggregateException(
                "Unable to stop one or more trigger sources.",
                failures);
        }
    }

    private Task PlayTriggeredScriptAsync(
        TriggerDefinition trigger,
        CancellationToken cancellationToken)
    {
        lock (_stateLock)
        {
            // A fire that arrives before start, after dispose, or for an unknown trigger name
            // completes at once and plays nothing.
            if (_disposed
                || _lifetimeCancellation is null
                || !_bindingsByName.TryGetValue(trigger.Name, out var binding))
            {
                return Task.CompletedTask;
            }

            // TrySetResult is called while the lock is held. RunContinuationsAsynchronously keeps
            // a source's awaiting code from running inline inside that lock.
            var completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _playbacks.Add(completion.Task);
            // The playback is not awaited here. PlayTrackedAsync catches every failure, and the
            // source receives the completion task instead.
            _ = PlayTrackedAsync(
                binding,
                cancellationToken,
                _lifetimeCancellation.Token,
                completion);
            return completion.Task;
        }
    }

    private async Task PlayTrackedAsync(
        TriggerBinding binding,
        CancellationToken sourceCancellation,
        CancellationToken lifetimeCancellation,
        TaskCompletionSource completion)
    {
        // Yielding makes the script start after the callback has returned and the lock has been
        // released, not synchronously inside it.
        await Task.Yield();
        // Either the source's token or the engine's lifetime token stops this playback.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            sourceCancellation,
            lifetimeCancellation);
        // Cancellation is swallowed silently. Any other failure is traced and raised through
        // PlaybackFailed, and the next trigger fire still plays.
        try
        {
            await PlayRepeatedAsync(binding, cancellation.Token);
        }
        catch (OperationCanceledException canceledEx) when (
            cancellation.IsCancellationRequested ||
            canceledEx.CancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(
                "Syravel trigger '{0}' failed: {1}",
                binding.Trigger.Name,
                ex);
            try
            {
                // Exceptions thrown by handlers are caught, so a faulty subscriber cannot skip the
                // cleanup in finally.
                PlaybackFailed?.Invoke(
                    this,
                    new TriggerPlaybackFailedEventArgs(binding.Trigger, ex));
            }
            catch (Exception observerEx)
            {
                System.Diagnostics.Trace.TraceError(
                    "Syravel trigger failure observer failed: {0}",
                    observerEx);
            }
        }
        finally
        {
            lock (_stateLock)
            {
                // Removal and completion happen under the lock, so DisposeAsync never snapshots a
                // task that is being removed.
                _playbacks.Remove(completion.Task);
                completion.TrySetResult();
            }
        }
    }

    private async Task PlayRepeatedAsync(
        TriggerBinding binding,
        CancellationToken cancellationToken)
    {
        // A RepeatCount of 0 or below gives one run, and 3 gives three runs. Cancellation is
        // checked before each run, and a failing run stops the remaining ones.
        var repeatCount = Math.Max(1, binding.Trigger.RepeatCount);
        for (var repeat = 0; repeat < repeatCount; repeat++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _player.PlayAsync(binding, cancellationToken);
        }
    }
}
