/*
 * Reads and writes the whole AppSettings object in one call, with no path passed.
 */
namespace Syravel.Modern.Application.Settings;

public interface IAppSettingsStore
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken);
}
