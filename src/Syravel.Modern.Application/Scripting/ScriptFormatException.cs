/*
 * Raised when a script, legacy package or workflow package cannot be read or written in its
 * stored form. It is deliberately not a FormatException, which the package reader catches.
 */
namespace Syravel.Modern.Application.Scripting;

public sealed class ScriptFormatException : Exception
{
    public ScriptFormatException(string message)
        : base(message)
    {
    }

    public ScriptFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
