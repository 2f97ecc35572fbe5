/*
 * Turns verbose schtasks CSV output into a list of ScheduledTaskInfo records, keeping only rows
 * whose task name begins with one of two supported folder prefixes. Parse splits the text into
 * lines, reads the first line as a header row and maps each later row's columns by header name. If
 * TaskName, Next Run Time or Status is missing from that first line, ParseWithoutHeaders instead
 * finds the task-name field in every line and reads the other columns at fixed offsets from it.
 * Absent columns become empty strings, and each value goes through a tolerant Parse helper that
 * returns null for anything it does not recognize.
 */
using System.Globalization;
using System.Text;
using Syravel.Modern.Application.Scheduling;

namespace Syravel.Modern.Infrastructure.Windows;

/// <summary>Parses schtasks CSV output into scheduler task metadata.</summary>
public static class SchTasksCsvParser
{
    /// <summary>
    /// TryParseTaskName tests these folders in this order and stops at the first matching prefix.
    /// </summary>
    private static readonly string[] SupportedTaskFolders =
    [
        ScheduledTaskInfo.ModernTaskFolder,
        ScheduledTaskInfo.LegacyTaskFolder
    ];

    /// <summary>Parses <c>schtasks /Query /FO CSV /V</c> output.</summary>
    public static IReadOnlyList<ScheduledTaskInfo> Parse(string csv)
    {
        // Returning here also guarantees that the split below yields at least one entry, so
        // lines[0] exists.
        if (string.IsNullOrWhiteSpace(csv))
        {
            return Array.Empty<ScheduledTaskInfo>();
        }

        // Both CRLF and LF endings are handled, and RemoveEmptyEntries drops blank lines, so
        // lines[0] is the first non-empty line.
        var lines = csv.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        var headers = ParseCsvLine(lines[0]);
        // Header matching is exact text, ignoring case only; headers spelled any other way count
        // as missing and send the parse to the fallback.
        var taskNameIndex = FindHeaderIndex(headers, "TaskName");
        var nextRunIndex = FindHeaderIndex(headers, "Next Run Time");
        var statusIndex = FindHeaderIndex(headers, "Status");

        // In the fallback every line, including this header line, is a candidate row; it is kept
        // only if one of its fields starts with a supported folder prefix.
        if (taskNameIndex < 0 || nextRunIndex < 0 || statusIndex < 0)
        {
            return ParseWithoutHeaders(lines);
        }

        // These columns are optional: a missing header leaves -1, which GetField turns into an
        // empty string, so the matching property parses to null.
        var lastRunIndex = FindHeaderIndex(headers, "Last Run Time");
        var taskToRunIndex = FindHeaderIndex(headers, "Task To Run");
        var scheduleTypeIndex = FindHeaderIndex(headers, "Schedule Type");
        var startTimeIndex = FindHeaderIndex(headers, "Start Time");
        var startDateIndex = FindHeaderIndex(headers, "Start Date");
        var endDateIndex = FindHeaderIndex(headers, "End Date");
        var daysIndex = FindHeaderIndex(headers, "Days");
        var idleTimeIndex = FindHeaderIndex(headers, "Idle Time");

        var tasks = new List<ScheduledTaskInfo>();
        // Any repeated header row later in the output is dropped by TryParseTaskName, because its
        // TaskName cell has no backslash folder prefix.
        foreach (var line in lines.Skip(1))
        {
            var fields = ParseCsvLine(line);
            // Rows too short to reach the TaskName column, or outside the supported folders, are
            // skipped without error.
            if (!HasField(fields, taskNameIndex, out var taskNameField) ||
                !TryParseTaskName(taskNameField, out var taskFolder, out var taskName))
            {
                continue;
            }

            // The Days value feeds both WeeklyDay and MonthlyDay; each parser accepts only its own
            // form, so "MON" gives Monday with no monthly day and "15" gives no weekday with day
            // 15.
            tasks.Add(new ScheduledTaskInfo(
                Name: taskName,
                NextRunTime: GetField(fields, nextRunIndex),
                Status: GetField(fields, statusIndex),
                LastRunTime: GetField(fields, lastRunIndex),
                TaskToRun: GetField(fields, taskToRunIndex),
                Frequency: ParseFrequency(GetField(fields, scheduleTypeIndex)),
                StartTime: ParseTime(GetField(fields, startTimeIndex)),
                WeeklyDay: ParseWeeklyDay(GetField(fields, daysIndex)),
                StartDate: ParseDate(GetField(fields, startDateIndex)),
                EndDate: ParseDate(GetField(fields, endDateIndex)),
                MonthlyDay: ParseMonthlyDay(GetField(fields, daysIndex)),
                TaskFolder: taskFolder,
                IdleMinutes: ParseIdleMinutes(GetField(fields, idleTimeIndex))));
        }

        return tasks;
    }

    private static IReadOnlyList<ScheduledTaskInfo> ParseWithoutHeaders(IReadOnlyList<string> lines)
    {
        var tasks = new List<ScheduledTaskInfo>();
        foreach (var line in lines)
        {
            var fields = ParseCsvLine(line);
            // Every other column is read at a fixed offset from this index; with the task name at
            // index 1, Next Run Time is read at 2, Status at 3, Last Run Time at 5, Idle Time at
            // 12, Schedule Type at 18 and Days at 22.
            var taskNameIndex = FindTaskNameIndex(fields, out var taskFolder, out var taskName);
            if (taskNameIndex < 0)
            {
                continue;
            }

            tasks.Add(new ScheduledTaskInfo(
                Name: taskName,
                NextRunTime: GetField(fields, taskNameIndex + 1),
                Status: GetField(fields, taskNameIndex + 2),
                LastRunTime: GetField(fields, taskNameIndex + 4),
                TaskToRun: GetField(fields, taskNameIndex + 7),
                Frequency: ParseFrequency(GetField(fields, taskNameIndex + 17)),
                StartTime: ParseTime(GetField(fields, taskNameIndex + 18)),
                WeeklyDay: ParseWeeklyDay(GetField(fields, taskNameIndex + 21)),
                StartDate: ParseDate(GetField(fields, taskNameIndex + 19)),
                EndDate: ParseDate(GetField(fields, taskNameIndex + 20)),
                MonthlyDay: ParseMonthlyDay(GetField(fields, taskNameIndex + 21)),
                TaskFolder: taskFolder,
                IdleMinutes: ParseIdleMinutes(GetField(fields, taskNameIndex + 11))));
        }

        return tasks;
    }

    /// <summary>
    /// Scans left to right and returns the first field that parses as a supported task name, so any
    /// leading fields are passed over; it returns -1 with empty outputs when no field matches.
    /// </summary>
    private static int FindTaskNameIndex(IReadOnlyList<string> fields, out string taskFolder, out string taskName)
    {
        for (var i = 0; i < fields.Count; i++)
        {
            if (TryParseTaskName(fields[i], out taskFolder, out taskName))
            {
                return i;
            }
        }

        taskFolder = string.Empty;
        taskName = string.Empty;
        return -1;
    }

    private static bool TryParseTaskName(string fullTaskName, out string taskFolder, out string taskName)
    {
        foreach (var folder in SupportedTaskFolders)
        {
            // For folder F, "\F\Backup" gives folder F and name "Backup"; matching ignores case.
            var prefix = @"\" + folder + @"\";
            if (fullTaskName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                taskFolder = folder;
                taskName = fullTaskName[prefix.Length..];
                // A bare prefix such as "\F\" matches but leaves an empty name, so this returns
                // false at once without trying the remaining folders.
                return !string.IsNullOrWhiteSpace(taskName);
            }
        }

        taskFolder = string.Empty;
        taskName = string.Empty;
        return false;
    }

    private static int FindHeaderIndex(IReadOnlyList<string> headers, string header)
    {
        for (var i = 0; i < headers.Count; i++)
        {
            if (string.Equals(headers[i], header, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Unlike GetField, this reports whether the column exists at all, which Parse uses to skip
    /// rows lacking a task name.
    /// </summary>
    private static bool HasField(IReadOnlyList<string> fields, int index, out string value)
    {
        if (index >= 0 && index < fields.Count)
        {
            value = fields[index];
            return true;
        }

        value = string.Empty;
        return false;
    }

    private static string GetField(IReadOnlyList<string> fields, int index)
    {
        // Negative indexes from missing headers and indexes beyond the end of a short row both
        // give an empty string.
        return index < 0 || index >= fields.Count ? string.Empty : fields[index];
    }

    /// <summary>
    /// Quotes toggle quoted mode and are not kept, a doubled quote inside quotes becomes one
    /// literal quote, and only unquoted commas split fields; "a,""b""",c yields a,"b" and c.
    /// </summary>
    private static IReadOnlyList<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                    continue;
                }

                inQuotes = !inQuotes;
                continue;
            }

            if (c == ',' && !inQuotes)
            {
                fields.Add(field.ToString());
                field.Clear();
                continue;
            }

            field.Append(c);
        }

        // The last field is always added, so a trailing comma produces a final empty field and an
        // empty line produces one empty field.
        fields.Add(field.ToString());
        return fields;
    }

    private static SchedulerFrequency? ParseFrequency(string value)
    {
        // Spaces are removed and the text is upper-cased before matching, so "One Time Only"
        // becomes ONETIMEONLY and maps to Once; unrecognized text gives null.
        return value.Trim().Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase).ToUpperInvariant() switch
        {
            "ONCE" or "ONETIME" or "ONETIMEONLY" => SchedulerFrequency.Once,
            "DAILY" => SchedulerFrequency.Daily,
            "WEEKLY" => SchedulerFrequency.Weekly,
            "MONTHLY" => SchedulerFrequency.Monthly,
            "ATLOGON" or "ATLOGONTIME" or "ONLOGON" or "LOGON" => SchedulerFrequency.AtLogon,
            "ONSTART" or "STARTUP" or "ATSTARTUP" or "ATSYSTEMSTARTUP" => SchedulerFrequency.AtStartup,
            "IDLE" or "ATIDLE" or "ONIDLE" or "ATIDLETIME" => SchedulerFrequency.AtIdle,
            _ => null
        };
    }

    private static TimeOnly? ParseTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Invariant exact formats are tried first, so "14:30" and "2:30 PM" both parse; only if
        // none match is a current-culture parse attempted.
        string[] formats = ["H:mm", "HH:mm", "h:mm tt", "hh:mm tt", "H:mm:ss", "HH:mm:ss"];
        return TimeOnly.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            || TimeOnly.TryParse(value.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed)
            ? parsed
            : null;
    }

    private static DateOnly? ParseDate(string value)
    {
        // "N/A" and blank values mean no date.
        if (string.IsNullOrWhiteSpace(value) || value.Equals("N/A", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Month-first slash dates are tried before the culture fallback, so "03/04/2024" is read
        // as March 4 whatever the current culture.
        string[] formats = ["M/d/yyyy", "MM/dd/yyyy", "yyyy/M/d", "yyyy/MM/dd", "yyyy-M-d", "yyyy-MM-dd", "yyyy. M. d.", "yyyy.MM.dd."];
        return DateOnly.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            || DateOnly.TryParse(value.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed)
            ? parsed
            : null;
    }

    private static DayOfWeek? ParseWeeklyDay(string value)
    {
        var normalized = value.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        // Only the first listed day is kept: "MON, WED" gives Monday, and a numeric value gives
        // null.
        var firstDay = normalized.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        return firstDay.ToUpperInvariant() switch
        {
            "MON" or "MONDAY" => DayOfWeek.Monday,
            "TUE" or "TUESDAY" => DayOfWeek.Tuesday,
            "WED" or "WEDNESDAY" => DayOfWeek.Wednesday,
            "THU" or "THURSDAY" => DayOfWeek.Thursday,
            "FRI" or "FRIDAY" => DayOfWeek.Friday,
            "SAT" or "SATURDAY" => DayOfWeek.Saturday,
            "SUN" or "SUNDAY" => DayOfWeek.Sunday,
            _ => null
        };
    }

    private static int? ParseMonthlyDay(string value)
    {
        // Accepts one whole number from 1 to 31; a list such as "1, 15", a day name or "32" gives
        // null.
        return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed is >= 1 and <= 31
            ? parsed
            : null;
    }
    private static int? ParseIdleMinutes(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Equals("N/A", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Takes the first run of digits anywhere in the text, so "Wait 10 minute(s)" yields "10";
        // text with no digits yields an empty string, which fails to parse.
        var digits = new string(value.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
        // Values outside 1 to 999, including 0 and digit runs too long for an int, give null.
        return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed is >= 1 and <= 999
            ? parsed
            : null;
    }
}
