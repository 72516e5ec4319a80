using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorviRio.Tests;

/// <summary>What a start per README sets: stubs/bin first on PATH, the stand-ins' log, dnsmasq as upstream DNS.</summary>
internal static class TestEnv
{
    public static readonly string Root = FindRoot();
    public static readonly string StubLog = Path.GetTempFileName();

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("LORVIRIO_STUB_LOG", StubLog);
        Environment.SetEnvironmentVariable("LORVIRIO_DNS_UPSTREAM", "127.0.0.1:5353");
    }

    public static ILogger<T> Log<T>() => NullLogger<T>.Instance;

    public static string StubCalls(long from) => File.ReadAllText(StubLog)[(int)from..];

    public static async Task<bool> Until(Func<bool> cond, int ms = 10000)
    {
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; await Task.Delay(100))
            if (cond()) return true;
        return cond();
    }

    public static string AppName() => "kidapp" + Guid.NewGuid().ToString("N")[..6];

    /// <summary>Starts a copy of sleep under a name of its own, so app rules can match it and nothing else.</summary>
    public static Process StartApp(string name)
    {
        string exe = Path.Combine(Path.GetTempPath(), name);
        File.Copy("/bin/sleep", exe, true);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return Process.Start(exe, "60");
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "LorviRio.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
