/*
 * Runs pipe-separated command text as one cmd.exe /C call through the injected command runner,
 * using the timeout given at construction. Segments are trimmed, blank ones are dropped, and the
 * rest are joined with '&' so they run one after another.
 */
namespace Syravel.Modern.Infrastructure.Windows;

public sealed class CommandActionRunner
{
    private readonly ICommandRunner _commandRunner;
    private readonly TimeSpan _timeout;

    public CommandActionRunner(ICommandRunner commandRunner, TimeSpan timeout)
    {
        _commandRunner = commandRunner ?? throw new ArgumentNullException(nameof(commandRunner));
        _timeout = timeout;
    }

    public async Task<IReadOnlyList<CommandResult>> RunAsync(
        string commandText,
        CancellationToken cancellationToken)
    {
        var arguments = BuildCommandArguments(commandText);
        // Blank or pipe-only input returns an empty list without starting any process.
        if (arguments is null)
            return [];

        var request = new CommandRequest("cmd.exe", arguments, string.Empty, _timeout);
        var result = await _commandRunner.RunAsync(request, cancellationToken);
        return [result];
    }

    public static IReadOnlyList<string> SplitCommandText(string commandText)
    {
        if (string.IsNullOrWhiteSpace(commandText))
            return [];

        return commandText
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(command => !string.IsNullOrWhiteSpace(command))
            .ToList();
    }

    private static string? BuildCommandArguments(string commandText)
    {
        var commands = SplitCommandText(commandText);

        // For example, "dir | | echo hi" splits to [dir, echo hi] and becomes "/C dir&echo hi".
        return commands.Count == 0
            ? null
            : $"/C {string.Join('&', commands)}";
    }
}
