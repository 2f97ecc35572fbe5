/*
 * Runs the modern program once: parses the command line, keeps one primary instance (a lock file
 * in the data folder; a second copy that may not start tells the running one over a named pipe), loads the settings and
 * imports the legacy recent scripts once, shows the legal notice once on an interactive start,
 * then plays the script or workflow package given on the command line or offers the
 * recent-scripts menu. Every
 * playback goes through the shared ExecutionCoordinator and is logged through RunLogBuilder into
 * runs.json; a script played by the user is remembered in the settings. Unless the start is
 * automated, the stored triggers (a legacy Events.xml is migrated on first use) run while the
 * program runs, each playing its bound script through the same coordinator.
 */
using System.IO.Pipes;
using Syravel.Modern.Application;
using Syravel.Modern.Application.Execution;
using Syravel.Modern.Application.Playback;
using Syravel.Modern.Application.RunHistory;
using Syravel.Modern.Application.Scripting;
using Syravel.Modern.Application.Settings;
using Syravel.Modern.Application.Triggers;
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain;
#if WINDOWS
using Syravel.Modern.Infrastructure.Windows;
#endif

namespace Syravel.Modern;

public sealed class SyravelModernApp
{
    private const string InstanceName = "Syravel.Modern.PrimaryInstance";
    private readonly string _dataFolder;
    private readonly string _legacyFolder;
    private readonly IInputActionExecutor _input;
    private readonly IWorkflowTargetResolver _targetResolver;
    private readonly Func<IReadOnlyList<ITriggerSource>> _createTriggerSources;
    private readonly TextReader _in;
    private readonly TextWriter _out;
    private readonly JsonAppSettingsStore _settingsStore;
    private readonly JsonRunLogStore _runLogStore;
    private readonly RunLogBuilder _runLogBuilder = new(new RunLogRedactor());
    private readonly StartupScriptLoader _scriptLoader = new();
    private readonly ExecutionCoordinator _coordinator;
    private AppSettings _settings = new();

    public SyravelModernApp(
        string dataFolder,
        string legacyFolder,
        IInputActionExecutor input,
        IWorkflowTargetResolver targetResolver,
        Func<IReadOnlyList<ITriggerSource>> createTriggerSources,
        TextReader @in,
        TextWriter @out)
    {
        _dataFolder = dataFolder;
        _legacyFolder = legacyFolder;
        _input = input ?? throw new ArgumentNullException(nameof(input));
        _targetResolver = targetResolver ?? throw new ArgumentNullException(nameof(targetResolver));
        _createTriggerSources = createTriggerSources ?? throw new ArgumentNullException(nameof(createTriggerSources));
        _in = @in;
        _out = @out;
        _settingsStore = new JsonAppSettingsStore(Path.Combine(dataFolder, "settings.json"));
        _runLogStore = new JsonRunLogStore(Path.Combine(dataFolder, "runs.json"));
        _coordinator = new ExecutionCoordinator(Path.Combine(dataFolder, "execution.lease"));
    }

    public void StopActivePlayback() => _coordinator.StopActive();

    public async Task<int> RunAsync(IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        var request = StartupPlaybackRequest.Parse(args);
        var automated = request.CloseAfterPlayback;
        Directory.CreateDirectory(_dataFolder);
        using var instance = TryOwnPrimaryInstance();
        var ownsPrimaryInstance = instance is not null;
        var decision = StartupInstancePolicy.Decide(request, ownsPrimaryInstance);
        if (!decision.CanStart)
        {
            if (decision.ShouldNotifyExistingInstance)
                await NotifyPrimaryInstanceAsync(cancellationToken);
            return 0;
        }

        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var listener = ownsPrimaryInstance ? ListenForOtherStartsAsync(lifetime.Token) : Task.CompletedTask;
        try
        {
            await LoadSettingsAsync(automated, cancellationToken);
            if (request.PlayOnStartup && request.ScriptPath is { } scriptPath)
            {
                var completed = await PlayPathAsync(scriptPath, queued: true, attended: !automated, cancellationToken);
                if (request.CloseAfterPlayback)
                    return completed ? 0 : 1;
            }

            await using var triggers = await StartTriggersAsync(cancellationToken);
            await RunMenuAsync(request, cancellationToken);
            return 0;
        }
        finally
        {
            await lifetime.CancelAsync();
            await listener;
            _coordinator.Dispose();
        }
    }

    private async Task LoadSettingsAsync(bool automated, CancellationToken cancellationToken)
    {
        _settings = await _settingsStore.LoadAsync(cancellationToken);
        var legacyPaths = await new LegacyRecentScriptsXmlImporter().ImportAsync(
            Path.Combine(_legacyFolder, "RecentScripts.xml"), cancellationToken);
        var migrated = LegacyRecentScriptsMigration.Apply(_settings, legacyPaths);
        if (!ReferenceEquals(migrated, _settings))
        {
            _settings = migrated;
            await _settingsStore.SaveAsync(_settings, cancellationToken);
        }

        if (LegalNoticePolicy.ShouldPresent(_settings, automated))
        {
            _out.WriteLine("Syravel controls your mouse and keyboard. Use it only on computers and programs you may automate, and stop any playback with Ctrl+C.");
            _settings = _settings with { PresentedLegalNoticeVersion = LegalNoticePolicy.CurrentNoticeVersion };
            await _settingsStore.SaveAsync(_settings, cancellationToken);
        }

#if WINDOWS
        if (_settings.StartWithWindows)
            WindowsStartupRegistrationManager.RegisterDefault(Environment.ProcessPath!);
        else
            WindowsStartupRegistrationManager.UnregisterDefault();
#endif
    }

    private async Task RunMenuAsync(StartupPlaybackRequest request, CancellationToken cancellationToken)
    {
        if (StartupWorkspacePolicy.ShouldRestorePreviousDocument(_settings, request.ScriptPath))
        {
            try
            {
                var script = await _scriptLoader.LoadAsync(_settings.LastScriptPath!, cancellationToken);
                _out.WriteLine($"Opened {script.Name} ({_settings.LastScriptPath})");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ScriptFormatException or InvalidOperationException)
            {
                _out.WriteLine($"The last script could not be opened: {exception.Message}");
            }
        }

        var selector = new RecentScriptSelector();
        while (true)
        {
            _out.WriteLine(selector.FormatMenu(_settings));
            _out.WriteLine("Type a number to play that script, or an empty line to quit.");
            var choice = await _in.ReadLineAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(choice))
                return;

            if (selector.Select(_settings, choice) is { } path)
                await PlayPathAsync(path, queued: false, attended: true, cancellationToken);
            else
                _out.WriteLine($"No recent script is numbered {choice.Trim()}.");
        }
    }

    /// <summary>
    /// Plays one file and logs the run; queued playback waits its turn, menu playback reports Busy.
    /// Returns whether the run completed.
    /// </summary>
    private async Task<bool> PlayPathAsync(string path, bool queued, bool attended, CancellationToken cancellationToken)
    {
        var fullPath = Path.GetFullPath(path);
        string title;
        Func<CancellationToken, Task> play;
        try
        {
            if (ScriptFileFormatDetector.IsWorkflowPackagePath(fullPath))
            {
                var package = await new WorkflowPackageRepository().LoadAsync(fullPath, cancellationToken);
                title = package.Workflow.Name;
                play = token => PlayWorkflowLoggedAsync(package, RunInitiator.User, attended, token);
            }
            else
            {
                var script = await _scriptLoader.LoadAsync(fullPath, cancellationToken);
                title = script.Name;
                play = token => PlayLoggedAsync(script, RunInitiator.User, token);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ScriptFormatException or InvalidOperationException)
        {
            _out.WriteLine($"Cannot play {fullPath}: {exception.Message}");
            return false;
        }

        ExecutionRunStatus status;
        try
        {
            status = queued
                ? await _coordinator.RunQueuedAsync(play, cancellationToken)
                : await _coordinator.TryRunAsync(play, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _out.WriteLine($"Playback of {title} failed: {exception.Message}");
            return false;
        }

        if (status == ExecutionRunStatus.Busy)
        {
            _out.WriteLine("Another playback is running; try again when it ends.");
            return false;
        }

        _settings = _settings.RememberScriptPath(fullPath);
        await _settingsStore.SaveAsync(_settings, CancellationToken.None);
        _out.WriteLine($"{title}: {status}");
        return status == ExecutionRunStatus.Completed;
    }

    /// <summary>
    /// Plays a script with the settings' options and appends its run, with one action entry per
    /// performed input, to the run history; cancellation surfaces as OperationCanceledException.
    /// </summary>
    private Task PlayLoggedAsync(MacroScript script, RunInitiator initiator, CancellationToken cancellationToken) =>
        RunLoggedAsync(script.Name, initiator, (input, token) => new MacroScriptPlayer(input, settings: _settings).PlayAsync(script, token), cancellationToken);

    /// <summary>
    /// Runs a workflow package through the engine with the settings' speed and compensation; a
    /// failed run surfaces as WorkflowExecutionException and a cancelled one as
    /// OperationCanceledException. Agent steps go to the disabled agent executor.
    /// </summary>
    private Task PlayWorkflowLoggedAsync(WorkflowPackage package, RunInitiator initiator, bool attended, CancellationToken cancellationToken) =>
        RunLoggedAsync(package.Workflow.Name, initiator, async (input, token) =>
        {
            var engine = new WorkflowExecutionService(new InputWorkflowActionExecutor(input), _targetResolver, new DisabledWorkflowAgentExecutor());
            var options = new WorkflowExecutionOptions(_settings.PlaybackSpeedMultiplier, _settings.CompensatePlaybackTiming, attended);
            var result = await engine.ExecuteAsync(package, options, null, token);
            if (result.Status == WorkflowExecutionStatus.Cancelled)
                throw new OperationCanceledException(token);
            if (result.Status == WorkflowExecutionStatus.Failed)
                throw new WorkflowExecutionException(result.FailureMessage);
        }, cancellationToken);

    private async Task RunLoggedAsync(
        string title,
        RunInitiator initiator,
        Func<IInputActionExecutor, CancellationToken, Task> play,
        CancellationToken cancellationToken)
    {
        var run = _runLogBuilder.Start(title, initiator);
        var status = RunLogCompletionStatus.Failed;
        try
        {
            await play(new RunLoggingInputActionExecutor(_input, _runLogBuilder, run), cancellationToken);
            status = RunLogCompletionStatus.Completed;
        }
        catch (OperationCanceledException)
        {
            status = RunLogCompletionStatus.Cancelled;
            throw;
        }
        finally
        {
            _runLogBuilder.Complete(run, status);
            await _runLogStore.AppendAsync(run, CancellationToken.None);
        }
    }

    /// <summary>
    /// Loads the stored triggers (migrating a legacy Events.xml on first use), binds them to their
    /// scripts and starts one engine over every trigger source. Returns null when there is nothing
    /// to run, or when the stored triggers cannot be read or bound.
    /// </summary>
    private async Task<TriggerEngine?> StartTriggersAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<TriggerBinding> bindings;
        try
        {
            var migration = await new LegacyEventMigrationService(
                    new JsonTriggerDefinitionStore(Path.Combine(_dataFolder, "triggers.json")),
                    new LegacyEventXmlImporter())
                .LoadOrMigrateAsync(Path.Combine(_legacyFolder, "Events.xml"), cancellationToken);
            if (migration.Migrated)
                _out.WriteLine($"Imported {migration.Triggers.Count} triggers from the legacy event list {migration.SourceName}.");
            if (migration.Triggers.Count == 0)
                return null;

            bindings = await new TriggerBindingService([], new StartupTriggerBindingLoader(_scriptLoader, new WorkflowPackageRepository()))
                .BindAsync(migration.Triggers, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ScriptFormatException or InvalidOperationException or ArgumentException)
        {
            _out.WriteLine($"Triggers are off: {exception.Message}");
            return null;
        }

        ITriggeredScriptPlayer scriptPlayer = new TriggeredRunPlayer(this);
#if WINDOWS
        scriptPlayer = new WindowsTimerResolutionTriggeredScriptPlayer(scriptPlayer);
#endif
        var engine = new TriggerEngine(
            _createTriggerSources(),
            new CoordinatedTriggeredBindingPlayer(_coordinator, new TriggeredRunBindingPlayer(this, scriptPlayer)));
        engine.PlaybackFailed += (_, e) => _out.WriteLine($"Trigger {e.Trigger.Name} failed: {e.Exception.Message}");
        await engine.StartAsync(bindings, cancellationToken);
        _out.WriteLine($"{bindings.Count} triggers are running.");
        return engine;
    }

    /// <summary>
    /// The primary instance holds an exclusive handle on a lock file in the data folder.
    /// </summary>
    private FileStream? TryOwnPrimaryInstance()
    {
        try
        {
            return new FileStream(Path.Combine(_dataFolder, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }

    private async Task ListenForOtherStartsAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await using var server = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellationToken);
                _out.WriteLine("Another start of Syravel Modern was asked for; this copy keeps running.");
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException)
        {
        }
    }

    private static async Task NotifyPrimaryInstanceAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var client = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            await client.ConnectAsync(2000, cancellationToken);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException)
        {
        }
    }

    /// <summary>
    /// Plays a triggered binding: its script through the script player, its workflow package
    /// through the engine as an unattended logged trigger run.
    /// </summary>
    private sealed class TriggeredRunBindingPlayer(SyravelModernApp app, ITriggeredScriptPlayer scriptPlayer) : ITriggeredBindingPlayer
    {
        public Task PlayAsync(TriggerBinding binding, CancellationToken cancellationToken) =>
            binding.TryGetWorkflowPackage(out var package)
                ? app.PlayWorkflowLoggedAsync(package, RunInitiator.Trigger, attended: false, cancellationToken)
                : scriptPlayer.PlayAsync(binding.GetScript(), cancellationToken);
    }

    /// <summary>Plays triggered scripts as logged trigger runs.</summary>
    private sealed class TriggeredRunPlayer(SyravelModernApp app) : ITriggeredScriptPlayer
    {
        public Task PlayAsync(MacroScript script, CancellationToken cancellationToken) =>
            app.PlayLoggedAsync(script, RunInitiator.Trigger, cancellationToken);
    }

    /// <summary>Records one run-log action entry for every performed input.</summary>
    private sealed class RunLoggingInputActionExecutor(IInputActionExecutor inner, RunLogBuilder builder, RunLog run) : IInputActionExecutor
    {
        public async Task ExecuteAsync(MacroAction action, double effectiveDelaySeconds, CancellationToken cancellationToken)
        {
            var startedAt = DateTimeOffset.UtcNow;
            await inner.ExecuteAsync(action, effectiveDelaySeconds, cancellationToken);
            lock (run)
                builder.RecordAction(run, action, startedAt, DateTimeOffset.UtcNow - startedAt, RunLogEntryStatus.Completed, $"{action.Type} {action.X},{action.Y} {action.Text}".Trim());
        }
    }
}
