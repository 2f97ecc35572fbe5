/*
 * Sends a screenshot-based action request with a key supplied by the caller and returns the raw
 * reply text.
 */
namespace Syravel.Modern.Application.Ai;

public interface IOpenAiVisualActionClient
{
    Task<string> CreateAsync(
        OpenAiVisualActionRequest request,
        string apiKey,
        CancellationToken cancellationToken
    );
}
