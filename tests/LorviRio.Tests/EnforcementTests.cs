/*
 * Exercises enforcement. AppBlocker should kill blocked or zero-limit apps and leave allowed ones
 * running. EnforcementWorker should not apply an app allowlist loaded from disk until the store is
 * updated again in-process. Turning web filtering on and off should show up as commands in
 * TestEnv's stub log. A fresh BlockEventQueue is created for each test.
 */
using LorviRio.Core.Contracts;
using LorviRio.Service;
using Xunit;

namespace LorviRio.Tests;

public sealed class EnforcementTests
{
    private readonly BlockEventQueue _events = new();

    [Fact]
    public void BlockKillsTheAppAndReportsItOnceAMinute()
    {
        var blocker = new AppBlocker(TestEnv.Log<AppBlocker>(), _events);
        string name = TestEnv.AppName();
        // The app is killed in two rounds, but only one event is expected, because repeat reports
        // within a minute are suppressed.
        for (int round = 0; round < 2; round++)
        {
            using var app = TestEnv.StartApp(name);
            // Exe carries ".exe" here but not in the next test, so both forms must match the
            // process name.
            blocker.Tick(new[] { new AppEnforce { Name = "Game", Exe = name + ".exe", State = "block" } });
            Assert.True(app.WaitForExit(5000));
        }
        Assert.True(_events.TryDequeue(out BlockEvent e));
        Assert.Equal(("app", "Game", "block"), (e.Kind, e.Title, e.Reason));
        Assert.False(_events.TryDequeue(out _));
    }

    [Fact]
    public void LimitZeroKillsAndAllowLeavesRunning()
    {
        var blocker = new AppBlocker(TestEnv.Log<AppBlocker>(), _events);
        string limitedName = TestEnv.AppName(), allowedName = TestEnv.AppName();
        using var limited = TestEnv.StartApp(limitedName);
        using var allowed = TestEnv.StartApp(allowedName);
        blocker.Tick(new[]
        {
            new AppEnforce { Name = "L", Exe = limitedName, State = "limit", LimitMin = 0 },
            new AppEnforce { Name = "A", Exe = allowedName, State = "allow" }
        });
        Assert.True(limited.WaitForExit(5000));
        Assert.False(allowed.HasExited);
        allowed.Kill();
    }

    [Fact]
    public async Task AppAllowlistFromAConfigNotYetSyncedIsNotEnforced()
    {
        string name = TestEnv.AppName();
        using var app = TestEnv.StartApp(name);
        // This first store saves the config to disk. The second store loads it with
        // SyncedFromAgent false, and the worker must leave the app running.
        new ConfigStore(TestEnv.Log<ConfigStore>()).Update(new EnforcementConfig
        {
            AppAllowlist = true, Apps = { new AppEnforce { Name = "Game", Exe = name, State = "block" } }
        });
        var saved = new ConfigStore(TestEnv.Log<ConfigStore>());
        var worker = new EnforcementWorker(TestEnv.Log<EnforcementWorker>(), saved, _events, new DnsProxy(TestEnv.Log<DnsProxy>(), saved));
        await worker.StartAsync(default);
        // The wait returning false after five seconds shows the app was not killed.
        Assert.False(app.WaitForExit(5000));

        // Updating with the same config raises Version and marks the store synced, after which the
        // app must be killed.
        saved.Update(saved.Current!);
        Assert.True(app.WaitForExit(5000));
        await worker.StopAsync(default);
    }

    [Fact]
    public async Task FilteringOnPointsDnsAtTheProxyAndBlocksQuicOffAndStopRestoreBoth()
    {
        var store = new ConfigStore(TestEnv.Log<ConfigStore>());
        var dns = new DnsProxy(TestEnv.Log<DnsProxy>(), store);
        var worker = new EnforcementWorker(TestEnv.Log<EnforcementWorker>(), store, _events, dns);
        await dns.StartAsync(default);
        // Recording the log length first means StubCalls(from) sees only commands issued after
        // this point.
        long from = new FileInfo(TestEnv.StubLog).Length;
        store.Update(new EnforcementConfig { WebBlockList = { "youtube.com" } });
        await worker.StartAsync(default);
        // The worker applies config asynchronously, so the test polls until the rule is added.
        Assert.True(await TestEnv.Until(() => TestEnv.StubCalls(from).Contains("add rule")));
        Assert.Contains("set dnsservers name=", TestEnv.StubCalls(from));
        Assert.Contains("address=127.0.0.1", TestEnv.StubCalls(from));

        from = new FileInfo(TestEnv.StubLog).Length;
        store.Update(new EnforcementConfig { WebFilterMode = "off", WebBlockList = { "youtube.com" } });
        Assert.True(await TestEnv.Until(() => TestEnv.StubCalls(from).Contains("delete rule")));
        string restored = TestEnv.StubCalls(from);
        Assert.Contains("set dnsservers name=", restored);
        // The restore commands must no longer point DNS at the proxy address.
        Assert.DoesNotContain("address=127.0.0.1", restored);

        // Filtering is turned back on so that StopAsync has something to undo. from is reset only
        // after the rule appears, which isolates the commands issued by the stop.
        store.Update(new EnforcementConfig { WebBlockList = { "youtube.com" } });
        Assert.True(await TestEnv.Until(() => TestEnv.StubCalls(from).Contains("add rule")));
        from = new FileInfo(TestEnv.StubLog).Length;
        await worker.StopAsync(default);
        Assert.Contains("delete rule", TestEnv.StubCalls(from));
        Assert.Contains("set dnsservers name=", TestEnv.StubCalls(from));
        await dns.StopAsync(default);
    }
}
