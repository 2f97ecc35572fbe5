/*
 * Holds a startup entry as a value name and a command. BuildDefault rejects a blank path and
 * returns DefaultValueName with the path in double quotes, so a path that contains spaces stays
 * one token.
 */
namespace Syravel.Modern.Infrastructure.Windows;

public sealed record WindowsStartupRegistration(string ValueName, string Command)
{
    public const string DefaultValueName = "Syravel Modern";

    public static WindowsStartupRegistration BuildDefault(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            throw new ArgumentException("Executable path is required.", nameof(executablePath));
        }

        return new WindowsStartupRegistration(DefaultValueName, Quote(executablePath));
    }

    private static string Quote(string value)
    {
        return "\"" + value + "\"";
    }
}
