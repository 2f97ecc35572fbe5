/*
 * Captures a DesktopAgentObservation on demand, asynchronously and with cancellation.
 */
namespace Syravel.Modern.Application.Workflows;

public interface IDesktopAgentObservationProvider
{
    Task<DesktopAgentObservation> CaptureAsync(CancellationToken cancellationToken);
}
