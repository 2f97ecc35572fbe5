/*
 * Tests the Task Scheduler pieces that run no process: the schtasks argument strings from
 * SchTasksCommandBuilder, SchTasksCsvParser's reading of /Query CSV output, and the task XML
 * document. That document is built, read back through Enrich, and edited in place. New tasks go
 * under a Syravel Modern folder, while a lowercase syravel folder is also queried and parsed.
 */
using Syravel.Modern.Application.Scheduling;
using Syravel.Modern.Infrastructure.Windows;

namespace Syravel.Modern.Tests.Scheduling;

public sealed class SchTasksRulesTests
{
    private static readonly SchTasksCommandBuilder Builder = new("/opt/syravel");

    /// <summary>
    /// Every task shares start 09:05, Friday, monthly day 15, highest privileges and 20 idle
    /// minutes; each frequency decides which of these reach the arguments.
    /// </summary>
    private static SchedulerTaskDefinition Task(SchedulerFrequency frequency, DateOnly? start = null, DateOnly? end = null) =>
        new("t", "s.json", frequency, new TimeOnly(9, 5), DayOfWeek.Friday, start, end, 15, RunWithHighestPrivileges: true, IdleMinutes: 20);

    [Fact]
    public void Builder_sends_only_the_switches_each_frequency_takes()
    {
        var weekly = Builder.BuildCreate(Task(SchedulerFrequency.Weekly, new DateOnly(2027, 3, 4), new DateOnly(2027, 5, 6))).Arguments;
        // The /TR value wraps program and script in doubled quotes inside an outer quoted string,
        // with --play-and-exit between them. Dates go out as year/month/day and Friday as FRI.
        Assert.Equal("/Create /F /SC WEEKLY /TN \"\\Syravel Modern\\t\" /TR \"\"\"/opt/syravel\"\" --play-and-exit \"\"s.json\"\"\" /ST 09:05 /D FRI /SD 2027/03/04 /ED 2027/05/06 /RL HIGHEST", weekly);
        Assert.Contains("/SC MONTHLY", Builder.BuildCreate(Task(SchedulerFrequency.Monthly)).Arguments);
        Assert.Contains("/D 15", Builder.BuildCreate(Task(SchedulerFrequency.Monthly)).Arguments);
        // Even with a start date given, an idle task omits /ST and /SD and sends its idle minutes
        // as /I.
        var idle = Builder.BuildCreate(Task(SchedulerFrequency.AtIdle, new DateOnly(2027, 3, 4))).Arguments;
        Assert.Contains("/SC ONIDLE", idle);
        Assert.Contains("/I 20", idle);
        Assert.DoesNotContain("/ST", idle);
        Assert.DoesNotContain("/SD", idle);
        Assert.DoesNotContain("/D ", Builder.BuildCreate(Task(SchedulerFrequency.Daily)).Arguments);
        // A monthly day of 32 is rejected rather than passed on to schtasks.
        Assert.Throws<ArgumentOutOfRangeException>(() => Builder.BuildCreate(Task(SchedulerFrequency.Monthly) with { MonthlyDay = 32 }));
        // The task's TaskFolder selects the folder in /TN, so a task found under the lowercase
        // folder is changed there.
        Assert.Equal("/Change /TN \"\\syravel\\old\" /DISABLE", Builder.BuildDisable(new ScheduledTaskInfo("old", "", "", TaskFolder: "syravel")).Arguments);
        // One query per folder, in the order the tests expect: verbose CSV with no header row.
        Assert.Equal(
            ["/Query /V /FO CSV /NH /TN \"\\Syravel Modern\\*\" /HRESULT", "/Query /V /FO CSV /NH /TN \"\\syravel\\*\" /HRESULT"],
            Builder.BuildQueries().Select(query => query.Arguments));
    }

    [Fact]
    public void Csv_parser_reads_rows_with_and_without_headers_from_known_folders()
    {
        const string headers = "\"HostName\",\"TaskName\",\"Next Run Time\",\"Status\",\"Last Run Time\",\"Task To Run\",\"Schedule Type\",\"Start Time\",\"Start Date\",\"End Date\",\"Days\",\"Idle Time\"";
        // The row from an unrelated folder is dropped, and the doubled quotes in Task To Run
        // collapse to one.
        var withHeaders = SchTasksCsvParser.Parse(headers + "\r\n" +
            "\"pc\",\"\\syravel\\Legacy\",\"N/A\",\"Ready\",\"1/2/2027 10:00:00\",\"app \"\"x\"\"\",\"Weekly\",\"8:30:00 AM\",\"1/2/2027\",\"N/A\",\"MON, WED\",\"Disabled\"\r\n" +
            "\"pc\",\"\\Other\\Skip\",\"N/A\",\"Ready\",\"\",\"\",\"Daily\",\"\",\"\",\"\",\"\",\"\"");
        var legacy = Assert.Single(withHeaders);
        // The 12-hour start time is parsed, the first of several listed days becomes WeeklyDay,
        // and an N/A end date becomes null.
        Assert.Equal(("Legacy", "syravel", "app \"x\"", SchedulerFrequency.Weekly, new TimeOnly(8, 30), DayOfWeek.Monday, new DateOnly(2027, 1, 2), (DateOnly?)null),
            (legacy.Name, legacy.TaskFolder, legacy.TaskToRun, legacy.Frequency, legacy.StartTime, legacy.WeeklyDay, legacy.StartDate, legacy.EndDate));

        // Without headers, fields are read by position; the indexes assigned below carry the
        // values the assertions read, and every other column stays N/A.
        var fields = new string[30];
        Array.Fill(fields, "N/A");
        (fields[1], fields[3], fields[8], fields[12], fields[18], fields[22]) = ("\\Syravel Modern\\Idle", "Disabled", "app", "Only Start If Idle for 15 minutes, If Not Idle Retry For 0 minutes", "At idle time", "N/A");
        var row = string.Join(",", fields.Select(field => $"\"{field}\""));
        var withoutHeaders = SchTasksCsvParser.Parse(string.Join("\r\n", row, row.Replace("At idle time", "At logon time"), row.Replace("At idle time", "At system start up")));
        // Idle minutes are taken from the idle-condition sentence, giving 15.
        Assert.Equal(("Idle", "Syravel Modern", "Disabled", SchedulerFrequency.AtIdle, 15), (withoutHeaders[0].Name, withoutHeaders[0].TaskFolder, withoutHeaders[0].Status, withoutHeaders[0].Frequency, withoutHeaders[0].IdleMinutes));
        Assert.Equal([SchedulerFrequency.AtLogon, SchedulerFrequency.AtStartup], withoutHeaders.Skip(1).Select(task => task.Frequency));
    }

    [Fact]
    public void Xml_document_replaces_schedules_keeps_boundaries_in_order_and_idle_settings()
    {
        var document = Builder.BuildTaskXml(Task(SchedulerFrequency.Daily, new DateOnly(2027, 1, 10)), "S-1-5-21");
        var info = new ScheduledTaskInfo("t", "", "");

        Assert.Equal((SchedulerFrequency.Daily, new DateOnly(2027, 1, 10), true), (document.Enrich(info).Frequency, document.Enrich(info).StartDate, document.Enrich(info).RunWithHighestPrivileges));
        document.UpdateEndDate(new DateOnly(2027, 2, 1));
        Assert.Equal(new DateOnly(2027, 2, 1), document.Enrich(info).EndDate);
        // The end date can be changed on this document, but a start-date change is refused.
        Assert.Throws<InvalidOperationException>(() => document.UpdateStartDate(new DateOnly(2027, 3, 1)));
        // An end date before the start date is rejected when the XML is built.
        Assert.Throws<ArgumentException>(() => Builder.BuildTaskXml(Task(SchedulerFrequency.Once, new DateOnly(2027, 2, 1), new DateOnly(2027, 1, 1)), "S"));

        // Switching to an idle trigger clears the start date and applies the new privilege level,
        // while the action still passes --play-and-exit.
        document.ReplaceSchedule(Task(SchedulerFrequency.AtIdle) with { IdleMinutes = 45, RunWithHighestPrivileges = false });
        var idle = document.Enrich(info);
        Assert.Equal((SchedulerFrequency.AtIdle, 45, false, (DateOnly?)null), (idle.Frequency, idle.IdleMinutes, idle.RunWithHighestPrivileges, idle.StartDate));
        Assert.Contains("--play-and-exit", idle.TaskToRun);

        document.EnsureCanRegisterWithoutCredentials();
        // Swapping the logon type text for Password turns it into a task that needs stored
        // credentials, which the check refuses.
        var withPassword = SchTasksXmlTaskDocument.Parse(document.Document.ToString().Replace("InteractiveToken", "Password"));
        Assert.Throws<InvalidOperationException>(withPassword.EnsureCanRegisterWithoutCredentials);
    }
}
