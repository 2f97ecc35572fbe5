/*
 * Sends a structured text request with a key supplied by the caller and returns the raw reply
 * text.
 */
namespace Syravel.Modern.Application.Ai;

public interface IOpenAiResponseTextClient
{
    Task<string> CreateAsync(
        OpenAiResponseTextRequest request,
        string apiKey,
        CancellationToken cancellationToken
    );
}
