namespace Syravel.Modern.Tests;

/// <summary>Paths in the checkout the tests run from.</summary>
internal static class RepositoryPaths
{
    public static string Root { get; } = FindRoot();

    /// <summary>The modern program built in the same configuration as these tests.</summary>
    public static string ModernProgram => Path.Combine(Root, "src", "Syravel.Modern", "bin",
        new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name, "net10.0", "Syravel.Modern");

    public static string Stub(params string[] parts) => Path.Combine([Root, "stubs", .. parts]);

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            directory = directory.Parent ?? throw new InvalidOperationException("The checkout's stubs folder was not found.");
        return directory.FullName;
    }
}
