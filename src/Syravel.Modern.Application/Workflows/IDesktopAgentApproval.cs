/*
 * Asks for two kinds of consent, returning true when given: screen sharing for a whole agent
 * request, and each single action.
 */
namespace Syravel.Modern.Application.Workflows;

public interface IDesktopAgentApproval
{
    Task<bool> ApproveScreenSharingAsync(WorkflowAgentRequest request, CancellationToken cancellationToken);

    Task<bool> ApproveActionAsync(DesktopAgentAction action, CancellationToken cancellationToken);
}
