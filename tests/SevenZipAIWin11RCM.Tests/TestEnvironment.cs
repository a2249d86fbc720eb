using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// The registry stand-in, the settings file and the shell\ folder are shared by all tests.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SevenZipAIWin11RCM.Tests;

internal static class TestEnvironment
{
    /// <summary>Points the data directory (LocalApplicationData is XDG_DATA_HOME off Windows) at a scratch folder.</summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var data = Directory.CreateTempSubdirectory("7zrcm-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
    }

    /// <summary>A folder with the two files that make a 7-Zip installation.</summary>
    public static string MakeSevenZipFolder()
    {
        var dir = Directory.CreateTempSubdirectory("7zrcm-7zip-").FullName;
        File.WriteAllText(Path.Combine(dir, "7zG.exe"), string.Empty);
        File.WriteAllText(Path.Combine(dir, "7zFM.exe"), string.Empty);
        return dir;
    }
}

/// <summary>Answers every request on a loopback port with one fixed response.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalServer(HttpStatusCode status, byte[] body)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                context.Response.StatusCode = (int)status;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();
}
