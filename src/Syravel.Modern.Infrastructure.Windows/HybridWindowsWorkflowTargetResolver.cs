/*
 * Resolves a workflow target by trying UI Automation, image matching and stored coordinates in an
 * order set by the target's strategy, and returns the first non-null resolution.
 * Invalid-operation, I/O and access errors from an attempt are collected rather than thrown. If
 * every method fails, one InvalidOperationException carrying those messages is raised, so a call
 * never returns null.
 */
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Infrastructure.Windows;

public sealed class HybridWindowsWorkflowTargetResolver : IWorkflowTargetResolver
{
    private readonly WindowsUiAutomationTargetResolver _uiAutomation = new();
    private readonly WindowsImageTargetResolver _image = new();

    public async Task<WorkflowTargetResolution?> ResolveAsync(
        WorkflowTarget target,
        IReadOnlyDictionary<string, byte[]> assets,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(assets);

        var failures = new List<string>();
        foreach (var method in ResolutionOrder(target.Strategy))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // UI Automation and image searches run on the thread pool. The coordinate fallback
                // runs inline, and unknown methods yield null.
                WorkflowTargetResolution? resolution = method switch
                {
                    WorkflowTargetResolutionMethod.UiAutomation =>
                        await Task.Run(() => _uiAutomation.TryResolve(target), cancellationToken),
                    WorkflowTargetResolutionMethod.Image =>
                        await Task.Run(() => _image.TryResolve(target, assets, cancellationToken), cancellationToken),
                    WorkflowTargetResolutionMethod.Coordinates =>
                        ResolveCoordinates(target),
                    _ => null
                };

                if (resolution is not null)
                    return resolution;
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                failures.Add($"{method}: {exception.Message}");
            }

            // Makes the next attempt resume asynchronously rather than continue on the current
            // thread.
            await Task.Yield();
        }

        // With no recorded failures the message is only the base sentence; otherwise each "Method:
        // message" entry is appended, separated by spaces.
        var details = failures.Count == 0 ? string.Empty : " " + string.Join(" ", failures);
        throw new InvalidOperationException(("The workflow target could not be resolved." + details).TrimEnd());
    }

    private static IReadOnlyList<WorkflowTargetResolutionMethod> ResolutionOrder(
        WorkflowTargetStrategy strategy)
    {
        // The Image strategy tries image matching first, Coordinates uses only stored coordinates,
        // and every other strategy starts with UI Automation; coordinates are always the last
        // resort.
        return strategy switch
        {
            WorkflowTargetStrategy.Image => [
                WorkflowTargetResolutionMethod.Image,
                WorkflowTargetResolutionMethod.UiAutomation,
                WorkflowTargetResolutionMethod.Coordinates],
            WorkflowTargetStrategy.Coordinates => [WorkflowTargetResolutionMethod.Coordinates],
            _ => [
                WorkflowTargetResolutionMethod.UiAutomation,
                WorkflowTargetResolutionMethod.Image,
                WorkflowTargetResolutionMethod.Coordinates]
        };
    }

    private static WorkflowTargetResolution? ResolveCoordinates(WorkflowTarget target)
    {
        // Both X and Y must be set; otherwise this method yields null.
        if (target.X is not { } x || target.Y is not { } y)
            return null;

        return new WorkflowTargetResolution(
            x,
            y,
            WorkflowTargetResolutionMethod.Coordinates,
            1,
            "Stored coordinate fallback");
    }
}
