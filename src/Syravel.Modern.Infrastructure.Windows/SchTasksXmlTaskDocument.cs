/*
 * Wraps a Windows Task Scheduler task definition held as XML, either built from a
 * SchedulerTaskDefinition by Create or loaded from scheduler output by Parse or TryParse. Reads
 * pull the first supported trigger, the Exec action, the run level and the idle duration back into
 * a ScheduledTaskInfo. Edits change the wrapped XDocument in place: the trigger, run level, idle
 * settings, Exec command and boundary dates. Edits refuse to touch a task unless it has exactly
 * one supported trigger, and new elements are placed where the task schema's element order expects
 * them. All element lookups go through Child, which matches on local name only, so documents in
 * any namespace are read the same way.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Syravel.Modern.Application.Scheduling;

namespace Syravel.Modern.Infrastructure.Windows;

internal sealed class SchTasksXmlTaskDocument
{
    /// <summary>
    /// Namespace for every element that Create builds; edits reuse the namespace of the element
    /// they sit beside rather than this constant.
    /// </summary>
    private const string TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    /// <summary>
    /// Shared by the Principal id and the Actions Context attribute, so FindActionPrincipal
    /// resolves a created task to its only principal.
    /// </summary>
    private const string PrincipalId = "Author";
    /// <summary>
    /// Element names written under Months so a monthly trigger fires in every month of the year.
    /// </summary>
    private static readonly string[] MonthNames =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    ];

    /// <summary>
    /// Private, so instances come only from Parse, TryParse or Create.
    /// </summary>
    private SchTasksXmlTaskDocument(XDocument document)
    {
        Document = document;
    }

    /// <summary>
    /// Update methods change this document in place; callers serialize it themselves after editing.
    /// </summary>
    public XDocument Document { get; }

    /// <summary>
    /// Empty or whitespace input and malformed XML both yield false instead of throwing; the result
    /// is true only when the parsed document has a root element.
    /// </summary>
    public static bool TryParse(string xml, out SchTasksXmlTaskDocument? taskDocument)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            taskDocument = null;
            return false;
        }

        try
        {
            taskDocument = new SchTasksXmlTaskDocument(ParseDocument(xml));
            return taskDocument.Document.Root is not null;
        }
        catch (XmlException)
        {
            taskDocument = null;
            return false;
        }
    }

    /// <summary>
    /// Same checks as TryParse, but each failure becomes an InvalidOperationException, and the
    /// XmlException is kept as the inner exception.
    /// </summary>
    public static SchTasksXmlTaskDocument Parse(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            throw new InvalidOperationException("Task Scheduler returned an empty task definition.");
        }

        try
        {
            var document = ParseDocument(xml);
            return document.Root is null
                ? throw new InvalidOperationException("Task Scheduler returned a task definition without a root element.")
                : new SchTasksXmlTaskDocument(document);
        }
        catch (XmlException exception)
        {
            throw new InvalidOperationException("Task Scheduler returned an invalid task definition.", exception);
        }
    }

    /// <summary>
    /// Builds a complete task from scratch: registration URI, one trigger, an InteractiveToken
    /// principal, fixed settings, and an Exec action that runs applicationPath with playback
    /// arguments for the script. Settings are built first so that an invalid idle value throws
    /// before the rest of the tree exists.
    /// </summary>
    public static SchTasksXmlTaskDocument Create(
        SchedulerTaskDefinition task,
        string applicationPath,
        string userId,
        string schedulerTaskName)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentException.ThrowIfNullOrWhiteSpace(schedulerTaskName);

        XNamespace xmlNamespace = TaskNamespace;
        var settings = CreateSettings(xmlNamespace, task.Frequency, task.IdleMinutes);

        return new SchTasksXmlTaskDocument(new XDocument(
            new XDeclaration("1.0", "utf-16", null),
            new XElement(
                xmlNamespace + "Task",
                new XAttribute("version", "1.2"),
                new XElement(
                    xmlNamespace + "RegistrationInfo",
                    new XElement(xmlNamespace + "URI", schedulerTaskName),
                    new XElement(xmlNamespace + "Description", "Runs a Syravel script.")),
                new XElement(xmlNamespace + "Triggers", CreateTrigger(xmlNamespace, task)),
                new XElement(
                    xmlNamespace + "Principals",
                    new XElement(
                        xmlNamespace + "Principal",
                        new XAttribute("id", PrincipalId),
                        new XElement(xmlNamespace + "UserId", userId),
                        new XElement(xmlNamespace + "LogonType", "InteractiveToken"),
                        new XElement(
                            xmlNamespace + "RunLevel",
                            task.RunWithHighestPrivileges ? "HighestAvailable" : "LeastPrivilege"))),
                settings,
                new XElement(
                    xmlNamespace + "Actions",
                    new XAttribute("Context", PrincipalId),
                    new XElement(
                        xmlNamespace + "Exec",
                        new XElement(xmlNamespace + "Command", applicationPath),
                        new XElement(xmlNamespace + "Arguments", BuildPlaybackArguments(task.ScriptPath)))))));
    }

    /// <summary>
    /// Values found in the XML override those in task; anything missing or unparsable keeps the
    /// incoming value. With several supported triggers only the first counts. When such a trigger
    /// exists, every date field is taken from it, even when null. IdleMinutes is cleared for any
    /// non-idle trigger, so a stale idle value does not survive a switch to, for example, Daily.
    /// </summary>
    public ScheduledTaskInfo Enrich(ScheduledTaskInfo task)
    {
        ArgumentNullException.ThrowIfNull(task);

        // Triggers that ParseTrigger rejects are skipped, so an unsupported first trigger does not
        // hide a later supported one.
        var representableTrigger = FindRepresentableTriggers().FirstOrDefault();
        var trigger = representableTrigger is null ? null : ParseTrigger(representableTrigger);
        // Returns an empty string when there is no command, which the whitespace check below turns
        // into the incoming TaskToRun.
        var taskToRun = ParseTaskAction();
        var runWithHighestPrivileges = ParseRunWithHighestPrivileges();
        var idleMinutes = ParseIdleMinutes();

        return task with
        {
            TaskToRun = string.IsNullOrWhiteSpace(taskToRun) ? task.TaskToRun : taskToRun,
            Frequency = trigger?.Frequency ?? task.Frequency,
            StartTime = trigger is null ? task.StartTime : trigger.StartTime,
            WeeklyDay = trigger is null ? task.WeeklyDay : trigger.WeeklyDay,
            StartDate = trigger is null ? task.StartDate : trigger.StartDate,
            EndDate = trigger is null ? task.EndDate : trigger.EndDate,
            MonthlyDay = trigger is null ? task.MonthlyDay : trigger.MonthlyDay,
            IdleMinutes = trigger is null || trigger.Frequency == SchedulerFrequency.AtIdle
                ? idleMinutes ?? task.IdleMinutes
                : null,
            RunWithHighestPrivileges = runWithHighestPrivileges ?? task.RunWithHighestPrivileges,
        };
    }

    /// <summary>
    /// The schedule is replaced first, so a task whose triggers cannot be edited throws before the
    /// action is changed.
    /// </summary>
    public void UpdateDefinition(SchedulerTaskDefinition task, string applicationPath)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationPath);

        ReplaceSchedule(task);
        UpdateAction(applicationPath, task.ScriptPath);
    }

    /// <summary>
    /// Only Password and InteractiveTokenOrPassword logon types are rejected, ignoring case; a
    /// missing LogonType or missing principal passes.
    /// </summary>
    public void EnsureCanRegisterWithoutCredentials()
    {
        var logonType = Child(FindActionPrincipal(), "LogonType")?.Value.Trim();
        if (logonType is not null
            && (logonType.Equals("Password", StringComparison.OrdinalIgnoreCase)
                || logonType.Equals("InteractiveTokenOrPassword", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "Password-based scheduled tasks cannot be updated without entering their credentials again.");
        }
    }

    /// <summary>
    /// Only the date part is replaced, so the time and any zone suffix stay as they were. The order
    /// check then runs with the new date against the existing end.
    /// </summary>
    public void UpdateStartDate(DateOnly startDate)
    {
        var trigger = RequireSingleTimeBasedTrigger();
        var boundary = Child(trigger, "StartBoundary")
            ?? throw new InvalidOperationException("The scheduled task trigger has no start boundary.");

        ReplaceBoundaryDate(boundary, startDate);
        ValidateBoundaryOrder(trigger);
    }

    /// <summary>
    /// With no EndBoundary, one is created after StartBoundary, matching the schema order.
    /// Otherwise only its date is replaced.
    /// </summary>
    public void UpdateEndDate(DateOnly endDate)
    {
        var trigger = RequireSingleTimeBasedTrigger();
        var startBoundary = Child(trigger, "StartBoundary")
            ?? throw new InvalidOperationException("The scheduled task trigger has no start boundary.");
        var endBoundary = Child(trigger, "EndBoundary");

        if (endBoundary is null)
        {
            // The start text is checked before slicing, because the slice relies on its first ten
            // characters being a yyyy-MM-dd date.
            var startText = startBoundary.Value.Trim();

            if (!TryParseBoundary(startText, out _, out _))
            {
                throw new InvalidOperationException("The scheduled task trigger has an invalid start boundary.");
            }

            // Preserve exactly the same time (and timezone offset) as the start.
            endBoundary = new XElement(
                trigger.Name.Namespace + "EndBoundary",
                endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + startText[10..]);
            // Placed directly after StartBoundary because the schema expects EndBoundary in that
            // position.
            startBoundary.AddAfterSelf(endBoundary);
        }
        else
        {
            ReplaceBoundaryDate(endBoundary, endDate);
        }

        ValidateBoundaryOrder(trigger);
    }

    /// <summary>
    /// A trigger is kept only when the frequency is unchanged and event-based (logon, startup or
    /// idle), so its extra children such as UserId or Delay stay intact. Time-based triggers are
    /// always rebuilt because their boundaries and schedule must reflect the new values. Idle
    /// settings are written only for AtIdle; otherwise existing IdleSettings are left in place.
    /// </summary>
    public void ReplaceSchedule(SchedulerTaskDefinition task)
    {
        ArgumentNullException.ThrowIfNull(task);

        var representableTrigger = RequireSingleRepresentableTrigger();
        var currentFrequency = ParseTrigger(representableTrigger)?.Frequency;
        // Example: current Daily and new Daily still rebuilds, because Daily is not event-based;
        // current AtLogon and new AtLogon does not.
        var shouldRebuildTrigger = currentFrequency != task.Frequency
            || task.Frequency is not (SchedulerFrequency.AtLogon or SchedulerFrequency.AtStartup or SchedulerFrequency.AtIdle);

        if (shouldRebuildTrigger)
        {
            var replacement = CreateTrigger(representableTrigger.Name.Namespace, task);
            // Copied after building so the replacement keeps the old trigger's attributes, enabled
            // state and repetition, which CreateTrigger knows nothing about.
            CopyCommonTriggerMetadata(representableTrigger, replacement);
            representableTrigger.ReplaceWith(replacement);
        }

        SetRunLevel(task.RunWithHighestPrivileges);
        if (task.Frequency == SchedulerFrequency.AtIdle)
        {
            SetIdleMinutes(task.IdleMinutes);
        }
    }

    /// <summary>
    /// DTDs are prohibited and no resolver is set, so no external entity or document is fetched.
    /// Whitespace is preserved so the document keeps its layout when written back.
    /// </summary>
    private static XDocument ParseDocument(string xml)
    {
        using var stringReader = new StringReader(xml);
        using var xmlReader = XmlReader.Create(stringReader, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        });

        return XDocument.Load(xmlReader, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Child order follows the schema sequence. IdleSettings goes between RunOnlyIfNetworkAvailable
    /// and AllowStartOnDemand, the same place SetIdleMinutes inserts it. A null idle value becomes
    /// 10 minutes through ValidateIdleMinutes.
    /// </summary>
    private static XElement CreateSettings(
        XNamespace xmlNamespace,
        SchedulerFrequency frequency,
        int? idleMinutes)
    {
        var settings = new XElement(
            xmlNamespace + "Settings",
            new XElement(xmlNamespace + "MultipleInstancesPolicy", "IgnoreNew"),
            new XElement(xmlNamespace + "DisallowStartIfOnBatteries", "false"),
            new XElement(xmlNamespace + "StopIfGoingOnBatteries", "false"),
            new XElement(xmlNamespace + "AllowHardTerminate", "true"),
            new XElement(xmlNamespace + "StartWhenAvailable", "true"),
            new XElement(xmlNamespace + "RunOnlyIfNetworkAvailable", "false"));

        if (frequency == SchedulerFrequency.AtIdle)
        {
            settings.Add(CreateIdleSettings(
                xmlNamespace,
                ValidateIdleMinutes(idleMinutes)));
        }

        settings.Add(
            new XElement(xmlNamespace + "AllowStartOnDemand", "true"),
            new XElement(xmlNamespace + "Enabled", "true"),
            new XElement(xmlNamespace + "Hidden", "false"),
            new XElement(xmlNamespace + "RunOnlyIfIdle", "false"),
            new XElement(xmlNamespace + "WakeToRun", "false"),
            new XElement(xmlNamespace + "ExecutionTimeLimit", "PT0S"),
            new XElement(xmlNamespace + "Priority", "7"));

        return settings;
    }

    /// <summary>
    /// Duration is an xs:duration string; 10 minutes becomes PT10M.
    /// </summary>
    private static XElement CreateIdleSettings(XNamespace xmlNamespace, int idleMinutes)
    {
        return new XElement(
            xmlNamespace + "IdleSettings",
            new XElement(
                xmlNamespace + "Duration",
                XmlConvert.ToString(TimeSpan.FromMinutes(idleMinutes))));
    }

    /// <summary>
    /// Values outside the known frequencies throw, so no task is written without a trigger.
    /// </summary>
    private static XElement CreateTrigger(XNamespace xmlNamespace, SchedulerTaskDefinition task)
    {
        return task.Frequency switch
        {
            SchedulerFrequency.Once => CreateTimeTrigger(xmlNamespace, task),
            SchedulerFrequency.Daily => CreateDailyTrigger(xmlNamespace, task),
            SchedulerFrequency.Weekly => CreateWeeklyTrigger(xmlNamespace, task),
            SchedulerFrequency.Monthly => CreateMonthlyTrigger(xmlNamespace, task),
            SchedulerFrequency.AtLogon => new XElement(
                xmlNamespace + "LogonTrigger",
                new XElement(xmlNamespace + "Enabled", "true")),
            SchedulerFrequency.AtStartup => new XElement(
                xmlNamespace + "BootTrigger",
                new XElement(xmlNamespace + "Enabled", "true")),
            SchedulerFrequency.AtIdle => new XElement(
                xmlNamespace + "IdleTrigger",
                new XElement(xmlNamespace + "Enabled", "true")),
            _ => throw new ArgumentOutOfRangeException(nameof(task), task.Frequency, null),
        };
    }

    private static XElement CreateTimeTrigger(XNamespace xmlNamespace, SchedulerTaskDefinition task)
    {
        return CreateTimeBasedTrigger(xmlNamespace, "TimeTrigger", task, schedule: null);
    }

    private static XElement CreateDailyTrigger(XNamespace xmlNamespace, SchedulerTaskDefinition task)
    {
        var schedule = new XElement(
            xmlNamespace + "ScheduleByDay",
            new XElement(xmlNamespace + "DaysInterval", "1"));

        return CreateTimeBasedTrigger(xmlNamespace, "CalendarTrigger", task, schedule);
    }

    /// <summary>
    /// Without a WeeklyDay, the weekday of the start date is used, or of today when there is no
    /// start date. The DayOfWeek name itself, such as Monday, becomes the element name, which
    /// ParseWeeklyDay reads back.
    /// </summary>
    private static XElement CreateWeeklyTrigger(XNamespace xmlNamespace, SchedulerTaskDefinition task)
    {
        var effectiveStartDate = task.StartDate ?? DateOnly.FromDateTime(DateTime.Today);
        var day = task.WeeklyDay ?? effectiveStartDate.DayOfWeek;
        var schedule = new XElement(
            xmlNamespace + "ScheduleByWeek",
            new XElement(xmlNamespace + "WeeksInterval", "1"),
            new XElement(xmlNamespace + "DaysOfWeek", new XElement(xmlNamespace + day.ToString())));

        return CreateTimeBasedTrigger(xmlNamespace, "CalendarTrigger", task, schedule);
    }

    /// <summary>
    /// The day defaults to the start date's day of month, or today's. Only 1 to 31 is accepted;
    /// whether a given month has that day is not checked here.
    /// </summary>
    private static XElement CreateMonthlyTrigger(XNamespace xmlNamespace, SchedulerTaskDefinition task)
    {
        var effectiveStartDate = task.StartDate ?? DateOnly.FromDateTime(DateTime.Today);
        var day = task.MonthlyDay ?? effectiveStartDate.Day;
        if (day is < 1 or > 31)
        {
            throw new ArgumentOutOfRangeException(nameof(task), day, "Monthly day must be between 1 and 31.");
        }

        var months = new XElement(xmlNamespace + "Months");
        months.Add(MonthNames.Select(month => new XElement(xmlNamespace + month)));

        var schedule = new XElement(
            xmlNamespace + "ScheduleByMonth",
            new XElement(
                xmlNamespace + "DaysOfMonth",
                new XElement(xmlNamespace + "Day", day.ToString(CultureInfo.InvariantCulture))),
            months);

        return CreateTimeBasedTrigger(xmlNamespace, "CalendarTrigger", task, schedule);
    }

    /// <summary>
    /// A missing start date means today. The end boundary reuses the start time, so both bounds
    /// share a time of day. Children are added in schema order: StartBoundary, EndBoundary,
    /// Enabled, then the schedule element.
    /// </summary>
    private static XElement CreateTimeBasedTrigger(
        XNamespace xmlNamespace,
        string triggerName,
        SchedulerTaskDefinition task,
        XElement? schedule)
    {
        var startDate = task.StartDate ?? DateOnly.FromDateTime(DateTime.Today);
        var endDate = task.EndDate;
        // Only the dates are compared here; an end date equal to the start date is allowed.
        if (endDate is not null && endDate.Value < startDate)
        {
            throw new ArgumentException(
                "The schedule end date cannot precede its start date.",
                nameof(task));
        }

        var trigger = new XElement(
            xmlNamespace + triggerName,
            new XElement(xmlNamespace + "StartBoundary", FormatBoundary(startDate, task.StartTime)));

        if (endDate is not null)
        {
            trigger.Add(new XElement(
                xmlNamespace + "EndBoundary",
                FormatBoundary(endDate.Value, task.StartTime)));
        }

        trigger.Add(new XElement(xmlNamespace + "Enabled", "true"));
        if (schedule is not null)
        {
            trigger.Add(schedule);
        }

        return trigger;
    }

    /// <summary>
    /// No zone offset is written. A start time of 9:05 gives a value ending in T09:05:00.
    /// </summary>
    private static string FormatBoundary(DateOnly date, TimeOnly time)
    {
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            + "T"
            + time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Copies the old trigger's attributes and Enabled value, then Repetition and
    /// ExecutionTimeLimit. When both triggers are of the same element type, it also copies the
    /// type-specific children. Copies go before the first ScheduleBy element because the schema
    /// places them ahead of it; with no schedule element they are appended.
    /// </summary>
    private static void CopyCommonTriggerMetadata(XElement source, XElement destination)
    {
        destination.ReplaceAttributes(source.Attributes().Select(attribute => new XAttribute(attribute)));

        var sourceEnabled = Child(source, "Enabled");
        var destinationEnabled = Child(destination, "Enabled");
        // Enabled is copied only when both sides have one; CreateTrigger always adds it to the
        // replacement.
        if (sourceEnabled is not null && destinationEnabled is not null)
        {
            destinationEnabled.Value = sourceEnabled.Value;
        }

        var firstScheduleElement = destination.Elements().FirstOrDefault(IsScheduleElement);
        foreach (var name in new[] { "Repetition", "ExecutionTimeLimit" })
        {
            var element = Child(source, name);
            if (element is null)
            {
                continue;
            }

            var copy = new XElement(element);
            if (firstScheduleElement is null)
            {
                destination.Add(copy);
            }
            else
            {
                firstScheduleElement.AddBeforeSelf(copy);
            }
        }

        // Elements that belong to specific trigger types.
        if (source.Name.LocalName == destination.Name.LocalName)
        {
            // Lists the children that are valid only for that trigger type, so they are copied
            // only between triggers of that type.
            var extraElements = source.Name.LocalName switch
            {
                "TimeTrigger" or "CalendarTrigger" => new[] { "RandomDelay" },
                "BootTrigger" => new[] { "Delay" },
                "LogonTrigger" => new[] { "UserId", "Delay" },
                _ => Array.Empty<string>(),
            };

            foreach (var name in extraElements)
            {
                var element = Child(source, name);
                if (element is null)
                {
                    continue;
                }

                var copy = new XElement(element);
                if (firstScheduleElement is null)
                {
                    destination.Add(copy);
                }
                else
                {
                    firstScheduleElement.AddBeforeSelf(copy);
                }
            }
        }
    }

    /// <summary>
    /// Covers every ScheduleBy form, including ScheduleByMonthDayOfWeek, which ParseFrequency does
    /// not support, so copies are still placed ahead of it.
    /// </summary>
    private static bool IsScheduleElement(XElement element)
    {
        return element.Name.LocalName is
            "ScheduleByDay" or
            "ScheduleByWeek" or
            "ScheduleByMonth" or
            "ScheduleByMonthDayOfWeek";
    }

    /// <summary>
    /// Zero triggers or more than one throws. A single trigger that ParseTrigger cannot read also
    /// throws, so edits never touch a trigger this class cannot write back.
    /// </summary>
    private XElement RequireSingleRepresentableTrigger()
    {
        var triggers = Child(Root(), "Triggers")?.Elements().ToArray() ?? Array.Empty<XElement>();
        if (triggers.Length != 1)
        {
            throw new InvalidOperationException(
                "The scheduled task must have exactly one trigger to be edited safely.");
        }

        return ParseTrigger(triggers[0]) is null
            ? throw new InvalidOperationException("The scheduled task has no supported trigger to update.")
            : triggers[0];
    }

    /// <summary>
    /// Boundary-date edits need StartBoundary, which only the Once, Daily, Weekly and Monthly
    /// triggers carry.
    /// </summary>
    private XElement RequireSingleTimeBasedTrigger()
    {
        var trigger = RequireSingleRepresentableTrigger();
        var frequency = ParseTrigger(trigger)?.Frequency;
        if (frequency is not (
            SchedulerFrequency.Once
            or SchedulerFrequency.Daily
            or SchedulerFrequency.Weekly
            or SchedulerFrequency.Monthly))
        {
            throw new InvalidOperationException("The scheduled task does not use a date-based trigger.");
        }

        return trigger;
    }

    /// <summary>
    /// Lazy; evaluated when Enrich asks for the first element. A missing Triggers element yields an
    /// empty sequence.
    /// </summary>
    private IEnumerable<XElement> FindRepresentableTriggers()
    {
        return Child(Root(), "Triggers")?.Elements().Where(trigger => ParseTrigger(trigger) is not null)
            ?? Enumerable.Empty<XElement>();
    }

    /// <summary>
    /// Event triggers carry only a frequency. Time-based triggers with a missing or unparsable
    /// StartBoundary return null and so count as unsupported. An unparsable EndBoundary only leaves
    /// EndDate null.
    /// </summary>
    private static TriggerDetails? ParseTrigger(XElement trigger)
    {
        var frequency = ParseFrequency(trigger);
        if (frequency is null)
        {
            return null;
        }

        if (frequency is SchedulerFrequency.AtLogon or SchedulerFrequency.AtStartup or SchedulerFrequency.AtIdle)
        {
            return new TriggerDetails(frequency.Value, null, null, null, null, null);
        }

        var startBoundary = Child(trigger, "StartBoundary");
        if (startBoundary is null || !TryParseBoundary(startBoundary.Value, out var startDate, out var startTime))
        {
            return null;
        }

        DateOnly? endDate = null;
        var endBoundary = Child(trigger, "EndBoundary");
        if (endBoundary is not null && TryParseBoundary(endBoundary.Value, out var parsedEndDate, out _))
        {
            endDate = parsedEndDate;
        }

        return new TriggerDetails(
            frequency.Value,
            startTime,
            frequency == SchedulerFrequency.Weekly ? ParseWeeklyDay(trigger) : null,
            startDate,
            endDate,
            frequency == SchedulerFrequency.Monthly ? ParseMonthlyDay(trigger) : null);
    }

    private static SchedulerFrequency? ParseFrequency(XElement trigger)
    {
        // For CalendarTrigger, the checks run in day, week, month order, so the first matching
        // schedule child wins. A trigger with only ScheduleByMonthDayOfWeek maps to null.
        return trigger.Name.LocalName switch
        {
            "TimeTrigger" => SchedulerFrequency.Once,
            "LogonTrigger" => SchedulerFrequency.AtLogon,
            "BootTrigger" => SchedulerFrequency.AtStartup,
            "IdleTrigger" => SchedulerFrequency.AtIdle,
            "CalendarTrigger" when Child(trigger, "ScheduleByDay") is not null => SchedulerFrequency.Daily,
            "CalendarTrigger" when Child(trigger, "ScheduleByWeek") is not null => SchedulerFrequency.Weekly,
            "CalendarTrigger" when Child(trigger, "ScheduleByMonth") is not null => SchedulerFrequency.Monthly,
            _ => null,
        };
    }

    /// <summary>
    /// Accepts a value of at least 12 characters whose first ten form yyyy-MM-dd. The time is read
    /// from after the first T up to the first '+', '-' or 'Z' after it. Example: a value ending in
    /// T08:30:00+02:00 yields 08:30:00, and the offset is discarded.
    /// </summary>
    private static bool TryParseBoundary(string value, out DateOnly date, out TimeOnly time)
    {
        date = default;
        time = default;

        var text = value.Trim();
        if (text.Length < 12
            || !DateOnly.TryParseExact(
                text.AsSpan(0, 10),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out date))
        {
            return false;
        }

        // Because the first 10 characters already parsed as a date, which contains no T, this
        // finds the date-time separator.
        var separatorIndex = text.IndexOf('T');
        if (separatorIndex < 0 || separatorIndex == text.Length - 1)
        {
            return false;
        }

        var timeEnd = text.Length;
        for (var index = separatorIndex + 1; index < text.Length; index++)
        {
            if (text[index] is '+' or '-' or 'Z')
            {
                timeEnd = index;
                break;
            }
        }

        return TimeOnly.TryParse(
            text.AsSpan(separatorIndex + 1, timeEnd - separatorIndex - 1),
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out time);
    }

    /// <summary>
    /// Everything after the first ten characters of the trimmed value, meaning the time and zone
    /// suffix, is kept. Surrounding whitespace is dropped.
    /// </summary>
    private static void ReplaceBoundaryDate(XElement boundary, DateOnly date)
    {
        if (!TryParseBoundary(boundary.Value, out _, out _))
        {
            throw new InvalidOperationException("The scheduled task trigger has an invalid date boundary.");
        }

        var text = boundary.Value.Trim();
        boundary.Value = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + text[10..];
    }

    /// <summary>
    /// Returns silently when either boundary is missing or unparsable. Offsets are ignored, so the
    /// comparison uses the wall-clock date and time only.
    /// </summary>
    private static void ValidateBoundaryOrder(XElement trigger)
    {
        var startBoundary = Child(trigger, "StartBoundary");
        var endBoundary = Child(trigger, "EndBoundary");
        if (startBoundary is null
            || endBoundary is null
            || !TryParseBoundary(startBoundary.Value, out var startDate, out var startTime)
            || !TryParseBoundary(endBoundary.Value, out var endDate, out var endTime))
        {
            return;
        }

        if (endDate.ToDateTime(endTime) < startDate.ToDateTime(startTime))
        {
            throw new InvalidOperationException("The schedule end date cannot precede its start date.");
        }
    }

    /// <summary>
    /// Only the first day under DaysOfWeek is read; later days in a multi-day schedule are ignored.
    /// </summary>
    private static DayOfWeek? ParseWeeklyDay(XElement trigger)
    {
        var days = Child(Child(trigger, "ScheduleByWeek"), "DaysOfWeek");
        var dayName = days?.Elements().FirstOrDefault()?.Name.LocalName;

        return Enum.TryParse<DayOfWeek>(dayName, ignoreCase: true, out var day) ? day : null;
    }

    /// <summary>
    /// Only the first Day element counts; values outside 1 to 31 or non-numeric values give null.
    /// </summary>
    private static int? ParseMonthlyDay(XElement trigger)
    {
        var value = Child(Child(Child(trigger, "ScheduleByMonth"), "DaysOfMonth"), "Day")?.Value;
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var day)
            && day is >= 1 and <= 31
            ? day
            : null;
    }

    /// <summary>
    /// Rebuilds a single command line from the first Exec action. The command is quoted only when
    /// it contains whitespace, and the arguments are appended unchanged.
    /// </summary>
    private string? ParseTaskAction()
    {
        var action = Child(Root(), "Actions")?.Elements().FirstOrDefault(element => element.Name.LocalName == "Exec");
        var command = Child(action, "Command")?.Value.Trim();
        if (string.IsNullOrWhiteSpace(command))
        {
            return string.Empty;
        }

        var arguments = Child(action, "Arguments")?.Value.Trim();
        var commandPart = command.Any(char.IsWhiteSpace)
            ? QuoteCommandLinePart(command)
            : command;

        return string.IsNullOrWhiteSpace(arguments)
            ? commandPart
            : commandPart + " " + arguments;
    }

    private void UpdateAction(string applicationPath, string scriptPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scriptPath);

        // Unlike the read path, a missing Actions collection or Exec action throws here, since
        // there would be nothing to update.
        var action = (Child(Root(), "Actions")
            ?? throw new InvalidOperationException("The scheduled task has no actions collection."))
            .Elements()
            .FirstOrDefault(element => element.Name.LocalName == "Exec")
            ?? throw new InvalidOperationException("The scheduled task does not use an executable action.");

        var command = Child(action, "Command");
        if (command is null)
        {
            command = new XElement(action.Name.Namespace + "Command");
            // Command comes first in Exec, so a missing one goes at the front and Arguments is
            // placed right after it.
            action.AddFirst(command);
        }

        command.Value = applicationPath;

        var arguments = Child(action, "Arguments");
        if (arguments is null)
        {
            arguments = new XElement(action.Name.Namespace + "Arguments");
            command.AddAfterSelf(arguments);
        }

        arguments.Value = BuildPlaybackArguments(scriptPath);
    }

    /// <summary>
    /// The script path is always quoted, so a path containing spaces stays one argument.
    /// </summary>
    private static string BuildPlaybackArguments(string scriptPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scriptPath);
        return $"--play-and-exit {QuoteCommandLinePart(scriptPath)}";
    }

    /// <summary>
    /// Embedded double quotes are escaped with a backslash. For example, a"b becomes "a\"b".
    /// </summary>
    private static string QuoteCommandLinePart(string value)
    {
        return $"\"{value.Replace("\"", "\\\"", StringComparison.Ordinal)}\"";
    }

    /// <summary>
    /// Reads Settings/IdleSettings/Duration and rounds to whole minutes; PT90S gives 1.5, which
    /// rounds to 2. Results outside 1 to 999, such as PT30S rounding to 0, and unparsable durations
    /// give null rather than throwing.
    /// </summary>
    private int? ParseIdleMinutes()
    {
        var duration = Child(
            Child(Child(Root(), "Settings"), "IdleSettings"),
            "Duration")?.Value;
        if (string.IsNullOrWhiteSpace(duration))
        {
            return null;
        }

        try
        {
            var idleMinutes = (int)Math.Round(XmlConvert.ToTimeSpan(duration).TotalMinutes);
            return idleMinutes is >= 1 and <= 999
                ? idleMinutes
                : null;
        }
        catch (FormatException)
        {
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates Settings and IdleSettings when they are absent, placing each before the first
    /// element that the schema orders after it. New or existing Duration then holds the validated
    /// value.
    /// </summary>
    private void SetIdleMinutes(int? idleMinutes)
    {
        var validatedIdleMinutes = ValidateIdleMinutes(idleMinutes);
        var task = Root();

        var settings = Child(task, "Settings");
        if (settings is null)
        {
            settings = new XElement(task.Name.Namespace + "Settings");
            var firstSequencedElement = task.Elements().FirstOrDefault(element => element.Name.LocalName is
                "Data" or "Actions");

            if (firstSequencedElement is null)
            {
                task.Add(settings);
            }
            else
            {
                firstSequencedElement.AddBeforeSelf(settings);
            }
        }

        var idleSettings = Child(settings, "IdleSettings");
        if (idleSettings is null)
        {
            idleSettings = CreateIdleSettings(settings.Name.Namespace, validatedIdleMinutes);
            var firstSequencedElement = settings.Elements().FirstOrDefault(element => element.Name.LocalName is
                "AllowStartOnDemand" or
                "ExecutionTimeLimit" or
                "Enabled" or
                "Hidden" or
                "RunOnlyIfIdle" or
                "WakeToRun" or
                "Priority");

            if (firstSequencedElement is null)
            {
                settings.Add(idleSettings);
            }
            else
            {
                firstSequencedElement.AddBeforeSelf(idleSettings);
            }

            // A newly created IdleSettings already holds the duration, so nothing more is needed.
            return;
        }

        var duration = Child(idleSettings, "Duration");
        if (duration is null)
        {
            idleSettings.AddFirst(new XElement(
                idleSettings.Name.Namespace + "Duration",
                XmlConvert.ToString(TimeSpan.FromMinutes(validatedIdleMinutes))));
            return;
        }

        duration.Value = XmlConvert.ToString(TimeSpan.FromMinutes(validatedIdleMinutes));
    }

    /// <summary>
    /// Null means the default of 10 minutes; anything outside 1 to 999 throws.
    /// </summary>
    private static int ValidateIdleMinutes(int? idleMinutes)
    {
        var value = idleMinutes ?? 10;
        if (value is < 1 or > 999)
        {
            throw new ArgumentOutOfRangeException(
                nameof(idleMinutes),
                idleMinutes,
                "Idle minutes must be between 1 and 999.");
        }

        return value;
    }

    /// <summary>
    /// A missing RunLevel gives null so Enrich keeps the incoming value. The value Highest is also
    /// treated as elevated.
    /// </summary>
    private bool? ParseRunWithHighestPrivileges()
    {
        var runLevel = Child(FindActionPrincipal(), "RunLevel")?.Value.Trim();
        return string.IsNullOrWhiteSpace(runLevel)
            ? null
            : runLevel.Equals("HighestAvailable", StringComparison.OrdinalIgnoreCase)
                || runLevel.Equals("Highest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Targets the principal the actions run under. A missing RunLevel is inserted before
    /// ProcessTokenSidType or RequiredPrivileges, which the schema orders after it.
    /// </summary>
    private void SetRunLevel(bool runWithHighestPrivileges)
    {
        var principal = FindActionPrincipal()
            ?? throw new InvalidOperationException("The scheduled task has no principal to update.");
        var runLevel = Child(principal, "RunLevel");
        if (runLevel is null)
        {
            runLevel = new XElement(principal.Name.Namespace + "RunLevel");
            var followingElement = principal.Elements().FirstOrDefault(element => element.Name.LocalName is
                "ProcessTokenSidType" or "RequiredPrivileges");
            if (followingElement is null)
            {
                principal.Add(runLevel);
            }
            else
            {
                followingElement.AddBeforeSelf(runLevel);
            }
        }

        runLevel.Value = runWithHighestPrivileges ? "HighestAvailable" : "LeastPrivilege";
    }

    /// <summary>
    /// Picks the Principal whose id matches the Actions Context attribute. Without a context or a
    /// match, it falls back to the first Principal, and it returns null only when there are none.
    /// </summary>
    private XElement? FindActionPrincipal()
    {
        var task = Root();
        var principals = Child(task, "Principals")
            ?.Elements()
            .Where(element => element.Name.LocalName == "Principal")
            .ToArray()
            ?? Array.Empty<XElement>();
        if (principals.Length == 0)
        {
            return null;
        }

        var context = Child(task, "Actions")?.Attributes()
            .FirstOrDefault(attribute => attribute.Name.LocalName == "Context")?.Value;
        return string.IsNullOrWhiteSpace(context)
            ? principals[0]
            : principals.FirstOrDefault(principal => principal.Attributes().Any(attribute =>
                attribute.Name.LocalName == "id"
                && attribute.Value.Equals(context, StringComparison.Ordinal)))
                ?? principals[0];
    }

    /// <summary>
    /// Throws rather than returning null, so callers can chain Child calls from the root without
    /// checks.
    /// </summary>
    private XElement Root()
    {
        return Document.Root
            ?? throw new InvalidOperationException("The task definition has no root element.");
    }

    /// <summary>
    /// Matches on local name, ignoring namespace, and returns the first match. A null parent gives
    /// null, which lets lookups such as Child(Child(x, "A"), "B") chain safely.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName)
    {
        return parent?.Elements().FirstOrDefault(element => element.Name.LocalName.Equals(localName, StringComparison.Ordinal));
    }

    /// <summary>
    /// Event-based triggers leave every field except Frequency null. WeeklyDay and MonthlyDay are
    /// set only for their own frequency.
    /// </summary>
    private sealed record TriggerDetails(
        SchedulerFrequency Frequency,
        TimeOnly? StartTime,
        DayOfWeek? WeeklyDay,
        DateOnly? StartDate,
        DateOnly? EndDate,
        int? MonthlyDay);
}
