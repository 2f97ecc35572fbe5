/*
 * Runs the scheduler service and command runner against real child processes, with stub schtasks
 * and cmd folders placed first on PATH. SYRAVEL_SCHTASKS_DIR and XDG_CONFIG_HOME point into a
 * temporary root, and running a task is confirmed by the run history file the built program writes
 * there.
 */
using System.Xml.Linq;
using Syravel.Modern.Application.Scheduling;
using Syravel.Modern.Infrastructure.Windows;

namespace Syravel.Modern.Tests.Scheduling;

public sealed class SchedulerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("syravel-scheduler-").FullName;

    public SchedulerTests()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // PATH is process-wide and xUnit makes a new instance per test, so the stubs are prepended
        // only if not already present.
        if (!path.Contains(RepositoryPaths.Stub("schtasks"), StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator, RepositoryPaths.Stub("schtasks"), RepositoryPaths.Stub("cmd"), path));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Scheduler_lists_runs_edits_disables_and_deletes_a_task()
    {
        Environment.SetEnvironmentVariable("SYRAVEL_SCHTASKS_DIR", Path.Combine(_root, "tasks"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
        var script = Path.Combine(_root, "my script.mcr");
        File.WriteAllText(script, "10;20;;0;Click;1");
        var builder = new SchTasksCommandBuilder(RepositoryPaths.ModernProgram);
        var runner = new ProcessCommandRunner();
        var service = new WindowsSchedulerService(builder, runner);
        // The task is created through the runner directly, so ListAsync must read it back through
        // schtasks rather than from service state.
        Assert.Equal(0, (await runner.RunAsync(builder.BuildCreate(
            new SchedulerTaskDefinition("Nightly", script, SchedulerFrequency.Daily, new TimeOnly(22, 15), StartDate: new DateOnly(2027, 1, 2))), default)).ExitCode);

        var task = Assert.Single(await service.ListAsync(default));
        Assert.Equal(("Nightly", SchedulerFrequency.Daily, new TimeOnly(22, 15), new DateOnly(2027, 1, 2)), (task.Name, task.Frequency, task.StartTime, task.StartDate));
        Assert.Contains("--play-and-exit", task.TaskToRun);

        await service.RunAsync(task, default);
        var runs = Path.Combine(_root, "config", "Syravel Modern", "runs.json");
        // The run completes asynchronously, so this polls every 100 ms, for up to 20 s, until
        // runs.json appears.
        for (var waited = 0; !File.Exists(runs) && waited < 20_000; waited += 100)
            await Task.Delay(100);
        Assert.Contains("my script", File.ReadAllText(runs));

        // The three edits are made one after another on the same listed task, and a single re-list
        // must show all of them.
        await service.ChangeStartTimeAsync(task, new TimeOnly(7, 30), default);
        await service.ChangeEndDateAsync(task, new DateOnly(2027, 6, 30), default);
        await service.DisableAsync(task, default);
        var changed = Assert.Single(await service.ListAsync(default));
        Assert.Equal((new TimeOnly(7, 30), new DateOnly(2027, 6, 30), "Disabled"), (changed.StartTime, changed.EndDate, changed.Status));

        await service.DeleteAsync(changed, default);
        Assert.Empty(await service.ListAsync(default));
        // This overload finds the task by name, and after deletion there is none to run.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RunAsync("Nightly", default));
    }

    [Fact]
    public async Task Command_actions_run_each_piped_command_through_cmd()
    {
        // One result holding both echoed lines is expected; input made only of a pipe and spaces
        // yields no results.
        var results = await new CommandActionRunner(new ProcessCommandRunner(), TimeSpan.FromSeconds(10)).RunAsync("echo one | echo two", default);

        var result = Assert.Single(results);
        Assert.Equal((0, false, "one\ntwo\n"), (result.ExitCode, result.TimedOut, result.StandardOutput));
        Assert.Empty(await new CommandActionRunner(new ProcessCommandRunner(), TimeSpan.FromSeconds(10)).RunAsync(" | ", default));
        // A 5 s sleep against a 200 ms limit reports TimedOut with no exit code.
        var slow = await new ProcessCommandRunner().RunAsync(new CommandRequest("sleep", "5", "", TimeSpan.FromMilliseconds(200)), default);
        Assert.Equal((null, true), (slow.ExitCode, slow.TimedOut));
    }
}
