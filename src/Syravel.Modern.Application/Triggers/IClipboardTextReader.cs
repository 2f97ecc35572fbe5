/*
 * Returns the clipboard's current contents as a string, asynchronously and with cancellation.
 */
namespace Syravel.Modern.Application.Triggers;

public interface IClipboardTextReader
{
    Task<string> GetTextAsync(CancellationToken cancellationToken);
}
