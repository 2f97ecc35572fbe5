/*
 * Manages Windows Task Scheduler tasks by running commands that SchTasksCommandBuilder builds
 * through ICommandRunner, and turns failed results into InvalidOperationException. Listing runs
 * each query, skips queries that report a missing task, parses the CSV output and then fetches
 * each task's XML to enrich it. Changes to start dates, end dates and schedules, and
 * create-or-update, read the task XML, edit it and register it again from a temporary file. Run,
 * enable, disable, delete, start time and script path changes are single commands. The name-based
 * XML overloads use ScheduledTaskInfo.ModernTaskFolder, and the ScheduledTaskInfo overloads pass
 * the task's own folder.
 */
using Syravel.Modern.Application.Scheduling;
using System.Security.Principal;

namespace Syravel.Modern.Infrastructure.Windows;

public sealed class WindowsSchedulerService : ISchedulerService
{
    private readonly SchTasksCommandBuilder _commandBuilder;
    private readonly ICommandRunner _commandRunner;

    public WindowsSchedulerService(SchTasksCommandBuilder commandBuilder, ICommandRunner commandRunner)
    {
        _commandBuilder = commandBuilder ?? throw new ArgumentNullException(nameof(commandBuilder));
        _commandRunner = commandRunner ?? throw new ArgumentNullException(nameof(commandRunner));
    }

    /// <summary>
    /// A query whose result looks like a missing task adds nothing and does not fail the whole
    /// list. Any other failure or timeout throws.
    /// </summary>
    public async Task<IReadOnlyList<ScheduledTaskInfo>> ListAsync(CancellationToken cancellationToken)
    {
        var tasks = new List<ScheduledTaskInfo>();
        foreach (var query in _commandBuilder.BuildQueries())
        {
            var result = await _commandRunner.RunAsync(query, cancellationToken);
            if (IsMissingTask(result))
            {
                continue;
            }

            EnsureSuccess(result, "list scheduled tasks");
            tasks.AddRange(SchTasksCsvParser.Parse(result.StandardOutput));
        }

        return await EnrichTaskDetailsAsync(tasks, cancellationToken);
    }

    /// <summary>
    /// Runs one XML query per task, in order, so the result keeps the input order and count. A
    /// failed or timed-out query leaves that task as it was parsed from the CSV and does not fail
    /// the list. An empty list returns without running any command.
    /// </summary>
    private async Task<IReadOnlyList<ScheduledTaskInfo>> EnrichTaskDetailsAsync(
        IReadOnlyList<ScheduledTaskInfo> tasks,
        CancellationToken cancellationToken)
    {
        if (tasks.Count == 0)
        {
            return tasks;
        }

        var enrichedTasks = new List<ScheduledTaskInfo>(tasks.Count);
        foreach (var task in tasks)
        {
            var result = await _commandRunner.RunAsync(_commandBuilder.BuildQueryXml(task), cancellationToken);
            enrichedTasks.Add(result.ExitCode == 0 && !result.TimedOut
                ? SchTasksXmlParser.Enrich(task, result.StandardOutput)
                : task);
        }

        return enrichedTasks;
    }

    /// <summary>
    /// Reads the task's XML from ModernTaskFolder first, so an existing task keeps its other
    /// settings and only its definition and application path change. Only a result recognised as a
    /// missing task leads to fresh XML built for the current user's SID.
    /// </summary>
    public async Task CreateOrUpdateAsync(SchedulerTaskDefinition task, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(task);
        var existingTask = await _commandRunner.RunAsync(_commandBuilder.BuildQueryXml(task.Name, ScheduledTaskInfo.ModernTaskFolder), cancellationToken);
        SchTasksXmlTaskDocument taskDocument;
        if (existingTask.ExitCode == 0 && !existingTask.TimedOut)
        {
            taskDocument = SchTasksXmlTaskDocument.Parse(existingTask.StandardOutput);
            taskDocument.UpdateDefinition(task, _commandBuilder.ApplicationPath);
        }
        else
        {
            // Any failure that is not recognised as a missing task goes to EnsureSuccess, which
            // throws with the timeout message or the standard error text.
            if (!IsMissingTask(existingTask))
            {
                EnsureSuccess(existingTask, "read scheduled task before creating or updating it");
                throw new InvalidOperationException("Task Scheduler returned an unexpected query result.");
            }

            taskDocument = _commandBuilder.BuildTaskXml(task, GetCurrentUserId());
        }

        await RegisterTaskXmlAsync(task.Name, ScheduledTaskInfo.ModernTaskFolder, taskDocument, "create or update scheduled task", cancellationToken);
    }

    public async Task RunAsync(string taskName, CancellationToken cancellationToken)
    {
        EnsureSuccess(await _commandRunner.RunAsync(_commandBuilder.BuildRun(taskName), cancellationToken), "run scheduled task");
    }

    public async Task RunAsync(ScheduledTaskInfo task, CancellationToken cancellationToken)
    {
        EnsureSuccess(await _commandRunner.RunAsync(_commandBuilder.BuildRun(task), cancellationToken), "run scheduled task");
    }

    public async Task ChangeStartTimeAsync(string taskName, TimeOnly startTime, CancellationToken cancellationToken)
    {
        EnsureSuccess(await _commandRunner.RunAsync(_commandBuilder.BuildChangeStartTime(taskName, startTime), cancellationToken), "change scheduled task start time");
    }

    public async Task ChangeStartTimeAsync(ScheduledTaskInfo task, TimeOnly startTime, CancellationToken cancellationToken)
    {
        EnsureSuccess(await _commandRunner.RunAsync(_commandBuilder.BuildChangeStartTime(task, startTime), cancellationToken), "change scheduled task start time");
    }

    /// <summary>
    /// Dates are not changed by a direct command. They are changed by reading, editing and
    /// registering the task XML again, and this overload looks the task up in ModernTaskFolder.
    /// </summary>
    public async Task ChangeStartDateAsync(string taskName, DateOnly startDate, CancellationToken cancellationToken)
    {
        await UpdateTaskXmlAsync(taskName, ScheduledTaskInfo.ModernTaskFolder, taskDocument => taskDocument.UpdateStartDate(startDate), "change scheduled task start date", cancellationToken);
    }

    public async Task ChangeStartDateAsync(ScheduledTaskInfo task, DateOnly startDate, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(task);
        await UpdateTaskXmlAsync(task.Name, task.TaskFolder, taskDocument => taskDocument.UpdateStartDate(startDate), "change scheduled task start date", cancellationToken);
    }

    public async Task ChangeEndDateAsync(string taskName, DateOnly endDate, CancellationToken cancellationToken)
    {
        await UpdateTaskXmlAsync(taskName, ScheduledTaskInfo.ModernTaskFolder, taskDocument => taskDocument.UpdateEndDate(endDate), "change scheduled task end date", cancellationToken);
    }

    public async Task ChangeEndDateAsync(ScheduledTaskInfo task, DateOnly endDate, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(task);
        await UpdateTaskXmlAsync(task.Name, task.TaskFolder, taskDocument => taskDocument.UpdateEndDate(endDate), "change scheduled task end date", cancellationToken);
    }

    public async Task ChangeScriptPathAsync(string taskName, string scriptPath, CancellationToken cancellationToken)
    {
        EnsureSuccess(await _commandRunner.RunAsync(_commandBuilder.BuildChangeScriptPath(taskName, scriptPath), cancellationToken), "change scheduled task script path");
    }

    public async Task ChangeScriptPathAsync(ScheduledTaskInfo task, string scriptPath, CancellationToken cancellationToken)
    {
        EnsureSuccess(await _commandRunner.RunAsync(_commandBuilder.BuildChangeScriptPath(task, scriptPath), cancellationToken), "change scheduled task script path");
    }

    /// <summary>
    /// Keeps the task's Name and TaskToRun and builds a complete definition from the new values, so
    /// ReplaceSchedule works from one whole definition and not field by field.
    /// </summary>
    public async Task ChangeScheduleAsync(
        ScheduledTaskInfo task,
        SchedulerFrequency frequency,
        TimeOnly startTime,
        DayOfWeek? weeklyDay,
        DateOnly? startDate,
        DateOnly? endDate,
        int? monthlyDay,
        bool runWithHighestPrivileges,
        int? idleMinutes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(task);
        var definition = new SchedulerTaskDefinition(
            task.Name,
            task.TaskToRun,
            frequency,
            startTime,
            weeklyDay,
            startDate,
            endDate,
            monthlyDay,
            runWithHighestPrivileges,
            idleMinutes);
        await UpdateTaskXmlAsync(task.Name, task.TaskFolder, taskDocument => taskDocument.ReplaceSchedule(definition), "change scheduled task frequency", cancellationToken);
    }

    public async Task EnableAsync(string taskName, CancellationToken cancellationToken)
    {
        EnsureSuccess(await _commandRunner.RunAsync(_commandBuilder.BuildEnable(taskName), cancellationToken), "enable scheduled task");
    }

    public async Task EnableAsync(ScheduledTaskInfo task, CancellationToken cancellationToken)
    {
        EnsureSuccess(await _commandRunner.RunAsync(_commandBuilder.BuildEnable(task), cancellationToken), "enable scheduled task");
    }

    public async Task DisableAsync(string taskName, CancellationToken cancellationToken)
    {
        EnsureSuccess(await _commandRunner.RunAsync(_commandBuilder.BuildDisable(taskName), cancellationToken), "disable scheduled task");
    }

    public async Task DisableAsync(ScheduledTaskInfo task, CancellationToken cancellationToken)
    {
        EnsureSuccess(await _commandRunner.RunAsync(_commandBuilder.BuildDisable(task), cancellationToken), "disable scheduled task");
    }

    public async Task DeleteAsync(string taskName, CancellationToken cancellationToken)
    {
        EnsureSuccess(await _commandRunner.RunAsync(_commandBuilder.BuildDelete(taskName), cancellationToken), "delete scheduled task");
    }

    public async Task DeleteAsync(ScheduledTaskInfo task, CancellationToken cancellationToken)
    {
        EnsureSuccess(await _commandRunner.RunAsync(_commandBuilder.BuildDelete(task), cancellationToken), "delete scheduled task");
    }

    /// <summary>
    /// Unlike CreateOrUpdateAsync, a missing task is an error here. The read must succeed before
    /// the callback edits the parsed document, and the edited document is registered under the same
    /// name and folder.
    /// </summary>
    private async Task UpdateTaskXmlAsync(
        string taskName,
        string taskFolder,
        Action<SchTasksXmlTaskDocument> update,
        string operation,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskName);
        ArgumentNullException.ThrowIfNull(update);

        var existingTask = await _commandRunner.RunAsync(_commandBuilder.BuildQueryXml(taskName, taskFolder), cancellationToken);
        EnsureSuccess(existingTask, "read scheduled task before trying to " + operation);

        var taskDocument = SchTasksXmlTaskDocument.Parse(existingTask.StandardOutput);
        update(taskDocument);
        await RegisterTaskXmlAsync(taskName, taskFolder, taskDocument, operation, cancellationToken);
    }

    /// <summary>
    /// Checks first that the document can be registered without credentials, so nothing is written
    /// for a task that fails that check. The XML goes to a new temporary file whose name holds a
    /// GUID in 32 hex digits, and the create-from-XML request points at that path. The finally
    /// block removes the file whether registration succeeds, fails or is cancelled.
    /// </summary>
    private async Task RegisterTaskXmlAsync(
        string taskName,
        string taskFolder,
        SchTasksXmlTaskDocument taskDocument,
        string operation,
        CancellationToken cancellationToken)
    {
        taskDocument.EnsureCanRegisterWithoutCredentials();
        var xmlFilePath = Path.Combine(Path.GetTempPath(), $"syravel-scheduled-task-{Guid.NewGuid():N}.xml");
        try
        {
            await WriteTaskXmlAsync(taskDocument.Document, xmlFilePath, cancellationToken);
            var request = _commandBuilder.BuildCreateFromXml(taskName, taskFolder, xmlFilePath);
            EnsureSuccess(await _commandRunner.RunAsync(request, cancellationToken), operation);
        }
        finally
        {
            TryDeleteTemporaryFile(xmlFilePath);
        }
    }

    private static async Task WriteTaskXmlAsync(
        System.Xml.Linq.XDocument document,
        string xmlFilePath,
        CancellationToken cancellationToken)
    {
        // The declaration must name utf-16 because the writer below encodes with Encoding.Unicode.
        // Any existing Standalone value is kept.
        document.Declaration = new System.Xml.Linq.XDeclaration("1.0", "utf-16", document.Declaration?.Standalone);
        // CreateNew throws if the path already exists, so an existing file is never overwritten.
        await using var stream = new FileStream(
            xmlFilePath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            useAsync: true);
        // leaveOpen leaves the stream to its own using, and the reversed disposal order closes the
        // writer before the stream.
        await using var writer = new StreamWriter(stream, System.Text.Encoding.Unicode, bufferSize: 4096, leaveOpen: true);
        await document.SaveAsync(writer, System.Xml.Linq.SaveOptions.DisableFormatting, cancellationToken);
        await writer.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Swallows I/O and access errors, so cleanup in a finally block cannot replace the exception
    /// from registration or fail a registration that succeeded.
    /// </summary>
    private static void TryDeleteTemporaryFile(string xmlFilePath)
    {
        try
        {
            File.Delete(xmlFilePath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns the SID string of the account running the process, which BuildTaskXml receives for
    /// new tasks. It throws when the identity has no SID.
    /// </summary>
    private static string GetCurrentUserId()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value ?? throw new InvalidOperationException("The current Windows user has no security identifier.");
    }

    /// <summary>
    /// The timeout is checked before the exit code, so a timed-out command is reported as a timeout
    /// whatever its exit code. Other failures add the standard error text to the message.
    /// </summary>
    private static void EnsureSuccess(CommandResult result, string operation)
    {
        if (result.TimedOut)
        {
            throw new InvalidOperationException("Timed out while trying to " + operation + ".");
        }

        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException("Failed to " + operation + ". " + result.StandardError);
        }
    }

    /// <summary>
    /// Requires a non-zero exit code, and then accepts any of the listed exit codes, an English
    /// phrase in standard error or an IsHungarianMissingPath match. All text checks ignore case.
    /// </summary>
    private static bool IsMissingTask(CommandResult result)
    {
        return result.ExitCode != 0 &&
               (result.ExitCode is -2147024894 or -2147024893 or 2 or 3 ||
                   result.StandardError.Contains("cannot find the file specified", StringComparison.OrdinalIgnoreCase) ||
                   result.StandardError.Contains("cannot find the path specified", StringComparison.OrdinalIgnoreCase) ||
                   result.StandardError.Contains("system cannot find", StringComparison.OrdinalIgnoreCase) ||
                   IsHungarianMissingPath(result.StandardError) ||
                   result.StandardError.Contains("does not exist", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both phrases must appear for a match, and case is ignored.
    /// </summary>
    private static bool IsHungarianMissingPath(string standardError)
    {
        return standardError.Contains("a rendszer nem", StringComparison.OrdinalIgnoreCase) &&
               standardError.Contains("megadott", StringComparison.OrdinalIgnoreCase);
    }
}
