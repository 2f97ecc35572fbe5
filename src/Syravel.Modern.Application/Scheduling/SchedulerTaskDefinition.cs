/*
 * Input for registering a job: script path, required frequency and start time, plus optional day,
 * date range, idle and elevation settings.
 */
using System;

namespace Syravel.Modern.Application.Scheduling;

public sealed record SchedulerTaskDefinition(
    string Name,
    string ScriptPath,
    SchedulerFrequency Frequency,
    TimeOnly StartTime,
    DayOfWeek? WeeklyDay = null,
    DateOnly? StartDate = null,
    DateOnly? EndDate = null,
    int? MonthlyDay = null,
    bool RunWithHighestPrivileges = false,
    int? IdleMinutes = null);
