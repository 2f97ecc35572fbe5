/*
 * Adds or removes the default startup entry under the current user's Run key. Registering creates
 * the key when it is absent and writes the quoted executable path as a string value. Unregistering
 * does nothing when the key or the value is missing.
 */
using Microsoft.Win32;

namespace Syravel.Modern.Infrastructure.Windows;

public static class WindowsStartupRegistrationManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void RegisterDefault(string executablePath)
    {
        var registration = WindowsStartupRegistration.BuildDefault(executablePath);
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        key.SetValue(registration.ValueName, registration.Command, RegistryValueKind.String);
    }

    public static void UnregisterDefault()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
        key?.DeleteValue(WindowsStartupRegistration.DefaultValueName, false);
    }
}
