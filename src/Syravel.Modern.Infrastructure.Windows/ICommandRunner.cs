/*
 * Declares one asynchronous, cancellable operation that turns a CommandRequest into a
 * CommandResult.
 */
namespace Syravel.Modern.Infrastructure.Windows;

public interface ICommandRunner
{
    Task<CommandResult> RunAsync(CommandRequest request, CancellationToken cancellationToken);
}
