/*
 * Immutable record describing one scheduled job: its run times and status as text, the command,
 * optional schedule details, its folder and whether it runs elevated.
 */
using System;

namespace Syravel.Modern.Application.Scheduling;

public sealed record ScheduledTaskInfo(
    string Name,
    string NextRunTime,
    string Status,
    string LastRunTime = "",
    string TaskToRun = "",
    SchedulerFrequency? Frequency = null,
    TimeOnly? StartTime = null,
    DayOfWeek? WeeklyDay = null,
    DateOnly? StartDate = null,
    DateOnly? EndDate = null,
    int? MonthlyDay = null,
    string TaskFolder = ScheduledTaskInfo.ModernTaskFolder,
    int? IdleMinutes = null,
    bool RunWithHighestPrivileges = false)
{
    /// <summary>
    /// Default value of TaskFolder when none is given.
    /// </summary>
    public const string ModernTaskFolder = "Syravel Modern";
    public const string LegacyTaskFolder = "syravel";
}
