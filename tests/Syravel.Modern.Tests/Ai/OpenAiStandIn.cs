using System.Diagnostics;

namespace Syravel.Modern.Tests.Ai;

/// <summary>Runs stubs/openai/server.py on a free loopback port for the tests of one class.</summary>
public sealed class OpenAiStandIn : IDisposable
{
    private readonly Process _server;

    public OpenAiStandIn()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "openai", "server.py")))
            root = root.Parent ?? throw new InvalidOperationException("stubs/openai/server.py was not found.");
        _server = Process.Start(new ProcessStartInfo("python3", [Path.Combine(root.FullName, "stubs", "openai", "server.py"), "0"])
        {
            RedirectStandardOutput = true
        })!;
        Endpoint = new Uri($"http://127.0.0.1:{_server.StandardOutput.ReadLine()}/v1");
    }

    public Uri Endpoint { get; }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}
