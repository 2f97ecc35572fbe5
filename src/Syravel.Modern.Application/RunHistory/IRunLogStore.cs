/*
 * Keeps run logs: loads the saved snapshots as a read-only list and appends one run at a time.
 */
namespace Syravel.Modern.Application.RunHistory;

public interface IRunLogStore
{
    Task<IReadOnlyList<RunLogSnapshot>> LoadAsync(
        CancellationToken cancellationToken
    );

    Task AppendAsync(
        RunLog run,
        CancellationToken cancellationToken
    );
}
