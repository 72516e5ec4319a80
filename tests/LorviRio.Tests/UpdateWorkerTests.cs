/*
 * Tests whether the update worker installs a package only when the server reports a newer version.
 * Check runs a local HttpListener that answers /api/version with the given JSON and every other
 * path with "package-bytes", points LORVIRIO_SERVER at it, starts and stops the worker, then
 * returns the stub log written since the start and the count of version requests.
 */
using System.Net;
using System.Text;
using LorviRio.Service;
using Xunit;

namespace LorviRio.Tests;

public sealed class UpdateWorkerTests
{
    private static readonly Version Own = typeof(UpdateWorker).Assembly.GetName().Version!;

    [Fact]
    public async Task NewerVersionIsDownloadedAndInstalled()
    {
        // One build above the assembly's own, e.g. 1.2.3 becomes 1.2.4.
        string newer = $"{Own.Major}.{Own.Minor}.{Own.Build + 1}";
        (string log, _) = await Check($"{{\"version\":\"{newer}\",\"url\":\"PKG\"}}");
        // The third token after splitting is the path following "msiexec /i ".
        string file = log.Split('"', ' ')[2];
        Assert.StartsWith("msiexec /i ", log);
        Assert.EndsWith(" /qn\n", log);
        Assert.Equal("package-bytes", File.ReadAllText(file));
    }

    [Fact]
    public async Task SameVersionOrAnAnswerWithoutVersionInstallsNothing()
    {
        // A count of 1 shows the version was asked for, yet nothing was run.
        Assert.Equal(("", 1), await Check($"{{\"version\":\"{Own}\",\"url\":\"PKG\"}}"));
        Assert.Equal(("", 1), await Check("{\"url\":\"PKG\"}"));
    }

    /// <summary>Runs the worker's first check against a server on 127.0.0.1; returns the stand-ins' new log
    /// lines and how many times the version was asked for.</summary>
    private static async Task<(string, int)> Check(string versionJson)
    {
        int port = Random.Shared.Next(20000, 40000), asked = 0;
        string baseUrl = $"http://127.0.0.1:{port}";
        using var listener = new HttpListener { Prefixes = { baseUrl + "/" } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var c = await listener.GetContextAsync();
                bool version = c.Request.Url!.AbsolutePath == "/api/version";
                if (version) asked++;
                // PKG becomes this listener's package URL, so the download is served here too.
                byte[] body = Encoding.UTF8.GetBytes(version ? versionJson.Replace("PKG", baseUrl + "/pkg.msi") : "package-bytes");
                c.Response.OutputStream.Write(body);
                c.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("LORVIRIO_SERVER", baseUrl);
        // Only log text written after this offset belongs to this run.
        long from = new FileInfo(TestEnv.StubLog).Length;
        var worker = new UpdateWorker(TestEnv.Log<UpdateWorker>());
        await worker.StartAsync(default);
        // When nothing is installed, this waits the full 3 seconds before stopping.
        await TestEnv.Until(() => TestEnv.StubCalls(from).Length > 0, 3000);
        await worker.StopAsync(default);
        return (TestEnv.StubCalls(from), asked);
    }
}
