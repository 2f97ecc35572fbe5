/*
 * Loads a MacroScript from a file path and saves one back to a path, both asynchronously.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Scripting;

public interface IMacroScriptRepository
{
    Task<MacroScript> LoadAsync(string filePath, CancellationToken cancellationToken);
    Task SaveAsync(string filePath, MacroScript script, CancellationToken cancellationToken);
}
