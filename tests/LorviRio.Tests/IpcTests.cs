/*
 * Tests the two pipes and the watchdog end to end. Config sent over the config pipe reaches
 * ConfigStore, and a new store reads it back from disk. An invalid line is rejected without
 * changing the store. A block-page request travels through BlockEventQueue to a reader of the
 * event pipe. The watchdog starts a missing agent only once.
 */
using System.Diagnostics;
using System.IO.Pipes;
using LorviRio.Core.Contracts;
using LorviRio.Service;
using Xunit;

namespace LorviRio.Tests;

public sealed class IpcTests
{
    [Fact]
    public async Task ConfigFromTheAgentIsKeptForTheNextStartAndAnInvalidLineChangesNothing()
    {
        var store = new ConfigStore(TestEnv.Log<ConfigStore>());
        var server = new ConfigIpcServer(TestEnv.Log<ConfigIpcServer>(), store);
        await server.StartAsync(default);
        // The store may already have loaded a saved config, so only the change from this starting
        // version is asserted.
        long version = store.Version;

        Assert.Equal("ok", await Send("{\"WebFilterMode\":\"strict\",\"WebBlockList\":[\"tiktok.com\"]}"));
        Assert.Equal(version + 1, store.Version);
        Assert.True(store.SyncedFromAgent);
        // A fresh store reads the saved file, so it has the config but reports that it is not
        // synced.
        var next = new ConfigStore(TestEnv.Log<ConfigStore>());
        Assert.Equal(("strict", "tiktok.com"), (next.Current!.WebFilterMode, next.Current.WebBlockList.Single()));
        Assert.False(next.SyncedFromAgent);

        // The version and mode are unchanged, which shows the invalid line left the store alone.
        Assert.Equal("error", await Send("{not json"));
        Assert.Equal(version + 1, store.Version);
        Assert.Equal("strict", store.Current!.WebFilterMode);
        await server.StopAsync(default);
    }

    [Fact]
    public async Task RequestFromTheBlockPageReachesTheAgentOverTheEventPipe()
    {
        var events = new BlockEventQueue();
        var page = new BlockPageServer(TestEnv.Log<BlockPageServer>(), events);
        var ipc = new IpcServer(TestEnv.Log<IpcServer>(), events);
        await page.StartAsync(default);
        await ipc.StartAsync(default);

        using var http = new HttpClient();
        string answer = "";
        Assert.True(await TestEnv.Until(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/__sk_req") { Headers = { Host = "youtube.com" } };
            try { answer = http.Send(req).Content.ReadAsStringAsync().Result; return true; } catch (HttpRequestException) { return false; }
        }));
        Assert.Contains("\"ok\":true", answer);

        using var pipe = new NamedPipeClientStream(".", IpcServer.PipeName, PipeDirection.In);
        await pipe.ConnectAsync(5000);
        // ReadToEnd returns once the server has drained the queue and closed the pipe.
        string lines = await new StreamReader(pipe).ReadToEndAsync();
        // The exact JSON fixes the property names and the Reason value "request".
        Assert.Equal("{\"Kind\":\"webreq\",\"Title\":\"youtube.com\",\"Reason\":\"request\"}", lines.Trim());
        // The queue is empty after delivery.
        Assert.False(events.TryDequeue(out _));
        await ipc.StopAsync(default);
        await page.StopAsync(default);
    }

    [Fact]
    public async Task WatchdogStartsAMissingAgentOnlyOnce()
    {
        // A shell script named like the agent sleeps for 60 seconds, so it stays running for the
        // whole test.
        string dir = Directory.CreateTempSubdirectory().FullName, agent = Path.Combine(dir, "LorviRio.Agent");
        File.WriteAllText(agent, "#!/bin/sh\nsleep 60\n");
        File.SetUnixFileMode(agent, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("LORVIRIO_AGENT", agent);
        // Precondition: no agent process is running before the watchdog starts.
        Assert.Empty(Process.GetProcessesByName("LorviRio.Agent"));

        var watchdog = new WatchdogWorker(TestEnv.Log<WatchdogWorker>());
        await watchdog.StartAsync(default);
        // Seven seconds cover about three watchdog rounds. Exactly one process must exist, so the
        // later rounds must have seen the first one running.
        await Task.Delay(7000);
        await watchdog.StopAsync(default);
        Process[] agents = Process.GetProcessesByName("LorviRio.Agent");
        // The processes are killed before the assertion, so a failing test leaves none behind.
        foreach (Process p in agents) p.Kill(entireProcessTree: true);
        Assert.Single(agents);
    }

    private static async Task<string?> Send(string line)
    {
        using var pipe = new NamedPipeClientStream(".", ConfigIpcServer.PipeName, PipeDirection.InOut);
        await pipe.ConnectAsync(5000);
        // leaveOpen keeps the pipe open when the writer is disposed; the pipe's own using closes
        // it.
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(line);
        // The server answers each line with one line, "ok" or "error".
        return await new StreamReader(pipe).ReadLineAsync();
    }
}
