/*
 * Defines how the application lists, creates, runs, edits, enables, disables and deletes scheduled
 * tasks. Most calls address a task by its name, while creation takes a SchedulerTaskDefinition.
 * Every call is asynchronous and takes a cancellation token.
 */
namespace Syravel.Modern.Application.Scheduling;

public enum SchedulerFrequency
{
    Once,
    Daily,
    Weekly,
    Monthly,
    AtLogon,
    AtStartup,
    AtIdle
}

public interface ISchedulerService
{
    Task<IReadOnlyList<ScheduledTaskInfo>> ListAsync(CancellationToken cancellationToken);
    Task CreateOrUpdateAsync(SchedulerTaskDefinition task, CancellationToken cancellationToken);
    Task RunAsync(string taskName, CancellationToken cancellationToken);
    Task ChangeStartTimeAsync(string taskName, TimeOnly startTime, CancellationToken cancellationToken);
    Task ChangeStartDateAsync(string taskName, DateOnly startDate, CancellationToken cancellationToken);
    Task ChangeEndDateAsync(string taskName, DateOnly endDate, CancellationToken cancellationToken);
    Task ChangeScriptPathAsync(string taskName, string scriptPath, CancellationToken cancellationToken);

    /// <summary>
    /// Rewrites a task's whole schedule in one call and, unlike the other Change methods, takes the
    /// full ScheduledTaskInfo; the nullable arguments let a caller leave out a weekly day, dates,
    /// monthly day or idle minutes it has none for.
    /// </summary>
    Task ChangeScheduleAsync(
        ScheduledTaskInfo task,
        SchedulerFrequency frequency,
        TimeOnly startTime,
        DayOfWeek? weeklyDay,
        DateOnly? startDate,
        DateOnly? endDate,
        int? monthlyDay,
        bool runWithHighestPrivileges,
        int? idleMinutes,
        CancellationToken cancellationToken);

    Task EnableAsync(string taskName, CancellationToken cancellationToken);
    Task DisableAsync(string taskName, CancellationToken cancellationToken);
    Task DeleteAsync(string taskName, CancellationToken cancellationToken);
}
