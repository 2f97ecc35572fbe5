/*
 * Builds schtasks.exe command lines that create, query, delete, run, change, enable and disable
 * scheduled tasks, and returns each as a CommandRequest with the same executable, an empty third
 * value and a 30-second time span. Every task name goes through TaskName, which rejects blank
 * names and adds a backslash-delimited folder. String overloads use the default folder constant,
 * while ScheduledTaskInfo overloads use the task's own folder. Script actions combine the
 * application path held since construction with the --play-and-exit switch. Converters map
 * frequencies, weekdays, month days and idle minutes to schtasks tokens and throw on out-of-range
 * input.
 */
using System.Globalization;
using Syravel.Modern.Application.Scheduling;

namespace Syravel.Modern.Infrastructure.Windows;

public sealed class SchTasksCommandBuilder
{
    /// <summary>
    /// Folder used when no folder is given, and the fallback NormalizeTaskFolder returns for a
    /// blank folder.
    /// </summary>
    private const string TaskFolder = ScheduledTaskInfo.ModernTaskFolder;
    /// <summary>
    /// Non-blank, as the constructor enforces; it is the executable in every play-and-exit action
    /// and is passed to the XML document builder.
    /// </summary>
    private readonly string _applicationPath;

    public SchTasksCommandBuilder(string applicationPath)
    {
        // Whitespace-only paths are rejected just like null or empty ones, so the field is never
        // blank after construction.
        _applicationPath = string.IsNullOrWhiteSpace(applicationPath)
            ? throw new ArgumentException("Application path is required.", nameof(applicationPath))
            : applicationPath;
    }

    internal string ApplicationPath => _applicationPath;

    /// <summary>
    /// Creates the task in the default folder, because the private overload's folder parameter
    /// keeps its default value; the script path is first wrapped into a play-and-exit action.
    /// </summary>
    public CommandRequest BuildCreate(SchedulerTaskDefinition task)
    {
        ArgumentNullException.ThrowIfNull(task);
        return BuildCreate(
            task.Name,
            BuildPlayAndExitAction(task.ScriptPath),
            task.Frequency,
            task.StartTime,
            task.WeeklyDay,
            task.StartDate,
            task.EndDate,
            task.MonthlyDay,
            task.RunWithHighestPrivileges,
            task.IdleMinutes);
    }

    /// <summary>
    /// Rebuilds a task with a new schedule but reuses its stored action string and folder, and the
    /// /F flag in the create command overwrites the existing task of that name.
    /// </summary>
    public CommandRequest BuildRecreateSchedule(
        ScheduledTaskInfo task,
        SchedulerFrequency frequency,
        TimeOnly startTime,
        DayOfWeek? weeklyDay,
        DateOnly? startDate,
        DateOnly? endDate,
        int? monthlyDay,
        bool runWithHighestPrivileges = false,
        int? idleMinutes = null)
    {
        ArgumentNullException.ThrowIfNull(task);
        // The stored action is reused exactly as it is, so without one there would be nothing to
        // pass to /TR.
        if (string.IsNullOrWhiteSpace(task.TaskToRun))
        {
            throw new ArgumentException("Task action is required to recreate a scheduled task.", nameof(task));
        }

        return BuildCreate(
            task.Name,
            task.TaskToRun,
            frequency,
            startTime,
            weeklyDay,
            startDate,
            endDate,
            monthlyDay,
            runWithHighestPrivileges,
            idleMinutes,
            task.TaskFolder);
    }

    /// <summary>
    /// Assembles the arguments in a fixed order: the create flags, the schedule type, the name and
    /// the action, then only the optional switches that the frequency supports. Values the
    /// frequency does not support are dropped silently rather than rejected. For example, a Daily
    /// task given a weeklyDay gets no /D, and an AtLogon task gets neither /ST nor any dates.
    /// </summary>
    private static CommandRequest BuildCreate(
        string taskName,
        string taskRun,
        SchedulerFrequency frequency,
        TimeOnly startTime,
        DayOfWeek? weeklyDay,
        DateOnly? startDate,
        DateOnly? endDate,
        int? monthlyDay,
        bool runWithHighestPrivileges = false,
        int? idleMinutes = null,
        string taskFolder = TaskFolder)
    {
        // ToScheduleType runs while the list is being initialised, so an unknown frequency throws
        // before any optional switch is considered.
        var arguments = new List<string>
        {
            "/Create",
            "/F",
            "/SC",
            ToScheduleType(frequency),
            "/TN",
            Quote(TaskName(taskName, taskFolder)),
            "/TR",
            Quote(taskRun)
        };

        if (RequiresStartTime(frequency))
        {
            arguments.Add("/ST");
            // HH gives a zero-padded 24-hour hour and the escaped colon is a literal colon, so
            // 7:05 PM becomes 19:05.
            arguments.Add(startTime.ToString("HH\\:mm"));
        }

        // A Weekly task with no day set simply leaves out /D.
        if (frequency == SchedulerFrequency.Weekly && weeklyDay is not null)
        {
            arguments.Add("/D");
            arguments.Add(ToSchedulerDay(weeklyDay.Value));
        }

        // The weekly and monthly branches both add /D, but their frequency checks exclude each
        // other, so /D appears at most once.
        if (frequency == SchedulerFrequency.Monthly && monthlyDay is not null)
        {
            arguments.Add("/D");
            arguments.Add(ToSchedulerMonthDay(monthlyDay.Value));
        }

        // An AtIdle task always gets /I, even when idleMinutes is null, because the converter
        // supplies a default.
        if (frequency == SchedulerFrequency.AtIdle)
        {
            arguments.Add("/I");
            arguments.Add(ToSchedulerIdleMinutes(idleMinutes));
        }

        if (AllowsDateRange(frequency) && startDate is not null)
        {
            arguments.Add("/SD");
            // With the invariant culture the slashes stay literal, giving a four-digit year and a
            // zero-padded month and day whatever the machine's date separator is.
            arguments.Add(startDate.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));
        }

        // Start and end dates are independent, so either one can be sent without the other.
        if (AllowsDateRange(frequency) && endDate is not null)
        {
            arguments.Add("/ED");
            arguments.Add(endDate.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));
        }

        // Only the HIGHEST run level is ever requested; false adds nothing and leaves the run
        // level unspecified.
        if (runWithHighestPrivileges)
        {
            arguments.Add("/RL");
            arguments.Add("HIGHEST");
        }

        // The arguments are joined with single spaces, so values that contain spaces stay whole
        // only because Quote wrapped them.
        return new CommandRequest(
            "schtasks.exe",
            string.Join(" ", arguments),
            string.Empty,
            TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Queries only the default folder; BuildQueries covers the legacy folder as well.
    /// </summary>
    public CommandRequest BuildQuery() => BuildQuery(TaskFolder);

    public CommandRequest BuildQueryXml(ScheduledTaskInfo task)
    {
        ArgumentNullException.ThrowIfNull(task);
        return BuildQueryXml(task.Name, task.TaskFolder);
    }

    /// <summary>
    /// /XML asks for the task definition as XML, and /HRESULT makes schtasks report its exit code
    /// in HRESULT form.
    /// </summary>
    internal CommandRequest BuildQueryXml(string taskName, string taskFolder = TaskFolder)
    {
        var arguments = string.Join(
            " ",
            "/Query",
            "/XML",
            "/TN",
            Quote(TaskName(taskName, taskFolder)),
            "/HRESULT");

        return new CommandRequest(
            "schtasks.exe",
            arguments,
            string.Empty,
            TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Names the task under the default folder; the application path and user id are passed through
    /// unchanged.
    /// </summary>
    internal SchTasksXmlTaskDocument BuildTaskXml(SchedulerTaskDefinition task, string userId)
    {
        ArgumentNullException.ThrowIfNull(task);
        return SchTasksXmlTaskDocument.Create(
            task,
            _applicationPath,
            userId,
            TaskName(task.Name, TaskFolder));
    }

    /// <summary>
    /// The schedule and action come entirely from the XML file, so only the path string is checked
    /// here, while the task name is checked by TaskName.
    /// </summary>
    internal CommandRequest BuildCreateFromXml(string taskName, string taskFolder, string xmlFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(xmlFilePath);

        var arguments = string.Join(
            " ",
            "/Create",
            "/F",
            "/TN",
            Quote(TaskName(taskName, taskFolder)),
            "/XML",
            Quote(xmlFilePath),
            "/HRESULT");

        return new CommandRequest(
            "schtasks.exe",
            arguments,
            string.Empty,
            TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Returns two separate commands, the default-folder query first and the legacy-folder query
    /// second.
    /// </summary>
    public IReadOnlyList<CommandRequest> BuildQueries() =>
    [
        BuildQuery(TaskFolder),
        BuildQuery(ScheduledTaskInfo.LegacyTaskFolder)
    ];

    private static CommandRequest BuildQuery(string taskFolder)
    {
        // /V with /FO CSV and /NH produces verbose CSV rows without a header, and the pattern
        // \Folder\* matches the tasks directly inside that folder.
        var arguments = string.Join(
            " ",
            "/Query",
            "/V",
            "/FO CSV",
            "/NH",
            "/TN",
            Quote($"\\{NormalizeTaskFolder(taskFolder)}\\*"),
            "/HRESULT");

        return new CommandRequest(
            "schtasks.exe",
            arguments,
            string.Empty,
            TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// This string overload always targets the default folder; the ScheduledTaskInfo overload uses
    /// the folder recorded on the task.
    /// </summary>
    public CommandRequest BuildDelete(string taskName) =>
        BuildDeleteBySchedulerName(TaskName(taskName, TaskFolder));

    public CommandRequest BuildDelete(ScheduledTaskInfo task)
    {
        ArgumentNullException.ThrowIfNull(task);
        return BuildDeleteBySchedulerName(TaskName(task.Name, task.TaskFolder));
    }

    /// <summary>
    /// /F suppresses the confirmation prompt so that the delete runs without waiting for input.
    /// </summary>
    private static CommandRequest BuildDeleteBySchedulerName(string schedulerTaskName)
    {
        var arguments = string.Join(
            " ",
            "/Delete",
            "/F",
            "/TN",
            Quote(schedulerTaskName));

        return new CommandRequest(
            "schtasks.exe",
            arguments,
            string.Empty,
            TimeSpan.FromSeconds(30));
    }

    public CommandRequest BuildRun(string taskName) =>
        BuildRunBySchedulerName(TaskName(taskName, TaskFolder));

    public CommandRequest BuildRun(ScheduledTaskInfo task)
    {
        ArgumentNullException.ThrowIfNull(task);
        return BuildRunBySchedulerName(TaskName(task.Name, task.TaskFolder));
    }

    /// <summary>
    /// Starts the task at once, independent of its schedule.
    /// </summary>
    private static CommandRequest BuildRunBySchedulerName(string schedulerTaskName)
    {
        var arguments = string.Join(
            " ",
            "/Run",
            "/TN",
            Quote(schedulerTaskName));

        return new CommandRequest(
            "schtasks.exe",
            arguments,
            string.Empty,
            TimeSpan.FromSeconds(30));
    }

    public CommandRequest BuildChangeStartTime(string taskName, TimeOnly startTime) =>
        BuildChangeStartTimeBySchedulerName(TaskName(taskName, TaskFolder), startTime);

    public CommandRequest BuildChangeStartTime(ScheduledTaskInfo task, TimeOnly startTime)
    {
        ArgumentNullException.ThrowIfNull(task);
        return BuildChangeStartTimeBySchedulerName(TaskName(task.Name, task.TaskFolder), startTime);
    }

    /// <summary>
    /// Sends only /ST, so the schedule type and the task's other settings are left unchanged.
    /// </summary>
    private static CommandRequest BuildChangeStartTimeBySchedulerName(string schedulerTaskName, TimeOnly startTime)
    {
        var arguments = string.Join(
            " ",
            "/Change",
            "/TN",
            Quote(schedulerTaskName),
            "/ST",
            startTime.ToString("HH\\:mm"));

        return new CommandRequest(
            "schtasks.exe",
            arguments,
            string.Empty,
            TimeSpan.FromSeconds(30));
    }

    public CommandRequest BuildChangeStartDate(string taskName, DateOnly startDate) =>
        BuildChangeStartDateBySchedulerName(TaskName(taskName, TaskFolder), startDate);

    public CommandRequest BuildChangeStartDate(ScheduledTaskInfo task, DateOnly startDate)
    {
        ArgumentNullException.ThrowIfNull(task);
        return BuildChangeStartDateBySchedulerName(TaskName(task.Name, task.TaskFolder), startDate);
    }

    private static CommandRequest BuildChangeStartDateBySchedulerName(string schedulerTaskName, DateOnly startDate)
    {
        var arguments = string.Join(
            " ",
            "/Change",
            "/TN",
            Quote(schedulerTaskName),
            "/SD",
            startDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));

        return new CommandRequest(
            "schtasks.exe",
            arguments,
            string.Empty,
            TimeSpan.FromSeconds(30));
    }

    public CommandRequest BuildChangeEndDate(string taskName, DateOnly endDate) =>
        BuildChangeEndDateBySchedulerName(TaskName(taskName, TaskFolder), endDate);

    public CommandRequest BuildChangeEndDate(ScheduledTaskInfo task, DateOnly endDate)
    {
        ArgumentNullException.ThrowIfNull(task);
        return BuildChangeEndDateBySchedulerName(TaskName(task.Name, task.TaskFolder), endDate);
    }

    private static CommandRequest BuildChangeEndDateBySchedulerName(string schedulerTaskName, DateOnly endDate)
    {
        var arguments = string.Join(
            " ",
            "/Change",
            "/TN",
            Quote(schedulerTaskName),
            "/ED",
            endDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));

        return new CommandRequest(
            "schtasks.exe",
            arguments,
            string.Empty,
            TimeSpan.FromSeconds(30));
    }

    public CommandRequest BuildChangeScriptPath(string taskName, string scriptPath) =>
        BuildChangeScriptPathBySchedulerName(TaskName(taskName, TaskFolder), scriptPath);

    public CommandRequest BuildChangeScriptPath(ScheduledTaskInfo task, string scriptPath)
    {
        ArgumentNullException.ThrowIfNull(task);
        return BuildChangeScriptPathBySchedulerName(TaskName(task.Name, task.TaskFolder), scriptPath);
    }

    /// <summary>
    /// An instance method because it reads _applicationPath. The action from BuildPlayAndExitAction
    /// is quoted a second time as a whole, so its inner quotes are doubled. With the application
    /// path C:\App\p.exe and the script s.txt, /TR receives ""C:\App\p.exe"" --play-and-exit
    /// ""s.txt"" inside one more pair of quotes.
    /// </summary>
    private CommandRequest BuildChangeScriptPathBySchedulerName(string schedulerTaskName, string scriptPath)
    {
        // The check sits here rather than in the public overloads, so both overloads share the
        // same rule.
        if (string.IsNullOrWhiteSpace(scriptPath))
        {
            throw new ArgumentException("Script path is required.", nameof(scriptPath));
        }

        var arguments = string.Join(
            " ",
            "/Change",
            "/TN",
            Quote(schedulerTaskName),
            "/TR",
            Quote(BuildPlayAndExitAction(scriptPath)));

        return new CommandRequest(
            "schtasks.exe",
            arguments,
            string.Empty,
            TimeSpan.FromSeconds(30));
    }

    public CommandRequest BuildEnable(string taskName) =>
        BuildStateChange(TaskName(taskName, TaskFolder), "/ENABLE");

    public CommandRequest BuildEnable(ScheduledTaskInfo task)
    {
        ArgumentNullException.ThrowIfNull(task);
        return BuildStateChange(TaskName(task.Name, task.TaskFolder), "/ENABLE");
    }

    public CommandRequest BuildDisable(string taskName) =>
        BuildStateChange(TaskName(taskName, TaskFolder), "/DISABLE");

    public CommandRequest BuildDisable(ScheduledTaskInfo task)
    {
        ArgumentNullException.ThrowIfNull(task);
        return BuildStateChange(TaskName(task.Name, task.TaskFolder), "/DISABLE");
    }

    /// <summary>
    /// Enable and disable differ only in the trailing switch that the caller passes in.
    /// </summary>
    private static CommandRequest BuildStateChange(string schedulerTaskName, string stateArgument)
    {
        var arguments = string.Join(
            " ",
            "/Change",
            "/TN",
            Quote(schedulerTaskName),
            stateArgument);

        return new CommandRequest(
            "schtasks.exe",
            arguments,
            string.Empty,
            TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Builds the full scheduler path: the name Daily with the folder \Legacy\ gives \Legacy\Daily.
    /// The name is neither trimmed nor quoted here, and callers apply Quote afterwards.
    /// </summary>
    private static string TaskName(string taskName, string taskFolder = TaskFolder) =>
        string.IsNullOrWhiteSpace(taskName)
            ? throw new ArgumentException("Task name is required.", nameof(taskName))
            : $"\\{NormalizeTaskFolder(taskFolder)}\\{taskName}";

    /// <summary>
    /// Trims surrounding backslashes so callers may pass a folder with or without them; a blank
    /// folder falls back to the constant, which is returned untrimmed.
    /// </summary>
    private static string NormalizeTaskFolder(string taskFolder) =>
        string.IsNullOrWhiteSpace(taskFolder)
            ? TaskFolder
            : taskFolder.Trim('\\');

    private static string ToScheduleType(SchedulerFrequency frequency) =>
        frequency switch
        {
            SchedulerFrequency.Once => "ONCE",
            SchedulerFrequency.Daily => "DAILY",
            SchedulerFrequency.Weekly => "WEEKLY",
            SchedulerFrequency.Monthly => "MONTHLY",
            SchedulerFrequency.AtLogon => "ONLOGON",
            SchedulerFrequency.AtStartup => "ONSTART",
            SchedulerFrequency.AtIdle => "ONIDLE",
            _ => throw new ArgumentOutOfRangeException(nameof(frequency), frequency, null)
        };

    /// <summary>
    /// Event-triggered schedules take no start time, so only Once, Daily, Weekly and Monthly get
    /// /ST.
    /// </summary>
    private static bool RequiresStartTime(SchedulerFrequency frequency) =>
        frequency is not SchedulerFrequency.AtLogon
            and not SchedulerFrequency.AtStartup
            and not SchedulerFrequency.AtIdle;

    /// <summary>
    /// Uses the same set as RequiresStartTime: only the four time-based frequencies accept /SD and
    /// /ED.
    /// </summary>
    private static bool AllowsDateRange(SchedulerFrequency frequency) =>
        frequency is not SchedulerFrequency.AtLogon
            and not SchedulerFrequency.AtStartup
            and not SchedulerFrequency.AtIdle;

    /// <summary>
    /// Maps each weekday to the three-letter abbreviation schtasks expects; the default arm catches
    /// integer values cast to DayOfWeek outside its named members.
    /// </summary>
    private static string ToSchedulerDay(DayOfWeek day) =>
        day switch
        {
            DayOfWeek.Monday => "MON",
            DayOfWeek.Tuesday => "TUE",
            DayOfWeek.Wednesday => "WED",
            DayOfWeek.Thursday => "THU",
            DayOfWeek.Friday => "FRI",
            DayOfWeek.Saturday => "SAT",
            DayOfWeek.Sunday => "SUN",
            _ => throw new ArgumentOutOfRangeException(nameof(day), day, null)
        };

    /// <summary>
    /// The range 1 to 31 is checked without regard to any particular month, and the number is
    /// written with invariant digits.
    /// </summary>
    private static string ToSchedulerMonthDay(int day) =>
        day is < 1 or > 31
            ? throw new ArgumentOutOfRangeException(nameof(day), day, "Monthly day must be between 1 and 31.")
            : day.ToString(CultureInfo.InvariantCulture);

    private static string ToSchedulerIdleMinutes(int? minutes)
    {
        // A null value becomes 10, which is inside the range, so the exception fires only for an
        // explicit value such as 0 or 1000.
        var value = minutes ?? 10;
        return value is < 1 or > 999
            ? throw new ArgumentOutOfRangeException(nameof(minutes), minutes, "Idle minutes must be between 1 and 999.")
            : value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Produces a command line such as "C:\App\p.exe" --play-and-exit "s.txt"; both parts are
    /// quoted so that paths with spaces stay whole.
    /// </summary>
    private string BuildPlayAndExitAction(string scriptPath) =>
        Quote(_applicationPath) + " --play-and-exit " + Quote(scriptPath);

    /// <summary>
    /// Wraps the value in double quotes and doubles every embedded quote, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string value) =>
        "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
