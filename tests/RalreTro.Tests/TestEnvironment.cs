using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using PortalStub;

namespace RalreTro.Tests;

// Файл сессии тестов — во временной папке, не в профиле пользователя.
internal static class TestEnvironment
{
    /// <summary>
    /// Runs once when the test assembly loads, before any test creates a SessionStore. Each run
    /// gets a new temp directory, so no earlier run's session is picked up.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME",
        Directory.CreateTempSubdirectory("ralretro-tests-").FullName);
}

// Тесты, которые сохраняют сессию, делят один файл и не идут параллельно.
[CollectionDefinition("Session")]
public sealed class SessionCollection : ICollectionFixture<PortalFixture>;

// Заглушка портала из stubs/PortalStub на свободном порту loopback; её «почта» — Mail.
public sealed class PortalFixture : IDisposable
{
    private readonly PortalServer _server;

    public PortalFixture()
    {
        // Port 0 makes the OS pick a free loopback port. The probe is stopped so the stub can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = PortalServer.Start(port, Path.Combine(AppContext.BaseDirectory, "portal.json"), Mail);
        Url = $"http://127.0.0.1:{port}/";
    }

    public string Url { get; }
    /// <summary>
    /// Property initializers run before the constructor body, so Mail is already set when it is
    /// handed to the stub.
    /// </summary>
    public StringWriter Mail { get; } = new();

    public void Dispose() => _server.Dispose();
}
