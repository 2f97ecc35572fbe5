/*
 * Watches the directories named by file triggers and hands matching file-system events to a
 * callback dispatcher. StartAsync keeps the file-type triggers, groups them by full path plus the
 * subdirectory flag, and creates one FileSystemWatcher per group whose directory exists. Each
 * watcher event passes its group's trigger list to RaiseMatching, which queues every trigger whose
 * type matches the event. StartAsync works once per instance, and DisposeAsync disposes the
 * watchers before the dispatcher.
 */
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Infrastructure.Windows;

public sealed class WindowsFileTriggerSource : ITriggerSource
{
    private readonly List<FileSystemWatcher> _watchers = [];
    private TriggerCallbackDispatcher? _callbacks;

    public Task StartAsync(
        IEnumerable<TriggerDefinition> triggers,
        Func<TriggerDefinition, CancellationToken, Task> onTriggered,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(triggers);
        ArgumentNullException.ThrowIfNull(onTriggered);
        // _callbacks is set before any watcher is built, so it marks the instance as started even
        // if a later step throws.
        if (_callbacks is not null)
        {
            throw new InvalidOperationException("File triggers have already started.");
        }

        _callbacks = new TriggerCallbackDispatcher(onTriggered, cancellationToken);
        var fileTriggers = triggers.Where(IsFileTrigger);
        // Keys use record equality with ordinal string comparison: "C:\Data" and "C:\Data\..\Data"
        // normalize to one key and share a watcher, but "c:\data" gets a separate one, as does the
        // same path with a different subdirectory flag.
        foreach (var group in fileTriggers.GroupBy(CreateWatchKey))
        {
            // Triggers with an empty path, or whose directory is missing when StartAsync runs, are
            // skipped and never fire.
            if (string.IsNullOrWhiteSpace(group.Key.Path) || !Directory.Exists(group.Key.Path))
            {
                continue;
            }

            // The handlers capture this list, so each event filters a fixed snapshot instead of
            // re-enumerating the group.
            var triggersForPath = group.ToList();
            var watcher = new FileSystemWatcher(group.Key.Path)
            {
                IncludeSubdirectories = group.Key.IncludeSubdirectories
            };
            // Event arguments are ignored, so any file event of this kind under the path fires
            // every trigger of that type in the group, whatever the file name.
            watcher.Created += (_, _) => RaiseMatching(triggersForPath, TriggerType.FileCreated);
            watcher.Changed += (_, _) => RaiseMatching(triggersForPath, TriggerType.FileChanged);
            watcher.Deleted += (_, _) => RaiseMatching(triggersForPath, TriggerType.FileDeleted);
            watcher.Renamed += (_, _) => RaiseMatching(triggersForPath, TriggerType.FileRenamed);
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }

        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        foreach (var watcher in _watchers)
        {
            watcher.Dispose();
        }

        _watchers.Clear();
        // If StartAsync never ran, _callbacks is null and an already-completed ValueTask is
        // returned.
        return _callbacks?.DisposeAsync() ?? ValueTask.CompletedTask;
    }

    private static bool IsFileTrigger(TriggerDefinition trigger) =>
        trigger.Type is TriggerType.FileCreated or TriggerType.FileChanged or TriggerType.FileDeleted or TriggerType.FileRenamed;

    private static FileTriggerWatchKey CreateWatchKey(TriggerDefinition trigger)
    {
        var data = FileTriggerData.Parse(trigger.Data);
        // An empty or whitespace path stays empty, so the loop in StartAsync drops this trigger.
        var path = string.IsNullOrWhiteSpace(data.Path) ? string.Empty : Path.GetFullPath(data.Path);
        return new FileTriggerWatchKey(path, data.IncludeSubdirectories);
    }

    private void RaiseMatching(IEnumerable<TriggerDefinition> triggers, TriggerType type)
    {
        foreach (var trigger in triggers.Where(trigger => trigger.Type == type))
        {
            _callbacks?.Queue(trigger);
        }
    }

    private sealed record FileTriggerWatchKey(string Path, bool IncludeSubdirectories);
}
