/*
 * Supplies the AI API key asynchronously. The result may be null.
 */
namespace Syravel.Modern.Application.Ai;

public interface IAiApiKeyProvider
{
    Task<string?> GetApiKeyAsync(CancellationToken cancellationToken);
}
