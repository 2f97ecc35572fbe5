using System.Diagnostics;

namespace Syravel.Modern.Tests.Ai;

/// <summary>Runs stubs/openai/server.py on a free loopback port for the tests of one class.</summary>
public sealed class OpenAiStandIn : IDisposable
{
    private readonly Process _server;

    public OpenAiStandIn()
    {
        _server = Process.Start(new ProcessStartInfo("python3", [RepositoryPaths.Stub("openai", "server.py"), "0"])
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
