/*
 * Extends the key provider with operations to check whether an AI API key exists, save it and
 * delete it.
 */
namespace Syravel.Modern.Application.Ai;

public interface IAiApiKeyStore : IAiApiKeyProvider
{
    Task<bool> HasApiKeyAsync(CancellationToken cancellationToken);

    Task SaveApiKeyAsync(
        string apiKey,
        CancellationToken cancellationToken
    );

    Task DeleteApiKeyAsync(CancellationToken cancellationToken);
}
