/*
 * Builds, once for the whole "App" collection, the setting the app expects at start-up. It creates
 * a fresh data folder named through XDG_DATA_HOME and starts a StubServer process on a free
 * loopback port, whose URL goes into both URL environment variables. It then activates a trial
 * licence for this machine. Only after that does it call Program.InitializeServices, so the
 * services read the folder, URLs and licence prepared before them. Dispose stops the server
 * process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using SolroVia.Licensing;
using TelsaBex;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelsaBex.Tests;

// Starts the program's services the way Program.Main does, in a fresh data folder, behind the licence gate
// (a trial started as the activation dialog's trial button starts it), talking to the stand-in server.
public sealed class AppFixture : IDisposable
{
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "telsabex-tests-" + Guid.NewGuid().ToString("N"));
    public string CloudUrl { get; }
    private readonly Process? _server;

    public AppFixture()
    {
        Directory.CreateDirectory(DataDir);
        // This is set before activation and InitializeServices, so the key file and the database
        // land in this folder's TelsaBex subfolder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);

        CloudUrl = "http://127.0.0.1:" + FreePort();
        _server = StartServer(CloudUrl);
        Environment.SetEnvironmentVariable("TELSABEX_CLOUD_URL", CloudUrl);
        Environment.SetEnvironmentVariable("TELSABEX_MPESA_URL", CloudUrl);

        // The key expires TRIAL_DAYS + 1 days out, and LicenseTests expects DaysRemaining to equal
        // TRIAL_DAYS for this key.
        var key = LicenseManager.GenerateKey("Trial User", LicenseManager.GetMachineId(), LicenseType.Trial,
                                             DateTime.Today.AddDays(LicenseManager.TRIAL_DAYS + 1));
        var (ok, message) = LicenseManager.Activate(key);
        Assert.True(ok, message);

        Program.InitializeServices();
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("repository root");
        }
    }

    private static Process StartServer(string url)
    {
        var dll = Directory.GetFiles(Path.Combine(RepoRoot, "stubs", "server", "bin"), "StubServer.dll", SearchOption.AllDirectories)
                           .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {url}") { UseShellExecute = false })!;
        using var http = new HttpClient();
        // Polls up to 100 times, 200 ms apart, which is about 20 seconds; a refused connection
        // surfaces as AggregateException through Result and is retried.
        for (int i = 0; i < 100; i++)
        {
            try { if (http.GetAsync(url + "/api/health").Result.IsSuccessStatusCode) return server; }
            catch (AggregateException) { }
            Thread.Sleep(200);
        }
        throw new TimeoutException("stand-in server did not start");
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which Stop releases again so the server can bind
        // it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        try { _server?.Kill(); } catch { }
    }
}

/// <summary>
/// Binds the "App" collection to one AppFixture, which every class naming the collection shares and
/// which is disposed after the last of them.
/// </summary>
[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture> { }
