/*
 * Every three seconds, looks for a running process with the agent's name. When none exists, it
 * starts the agent executable, from the environment override if set or otherwise next to the
 * service. Failures are logged and retried on the next round. A missing file is warned about once
 * until the file appears again.
 */
using System.Diagnostics;

namespace LorviRio.Service;

/// <summary>Giữ Agent luôn chạy: vài giây kiểm tra một lần, không có process LorviRio.Agent thì khởi động lại.
/// Đường dẫn Agent: biến môi trường LORVIRIO_AGENT, mặc định LorviRio.Agent.exe cạnh service.</summary>
public sealed class WatchdogWorker : BackgroundService
{
    private const string AgentProcess = "LorviRio.Agent";
    private readonly ILogger<WatchdogWorker> _log;
    private bool _warnedMissing;

    public WatchdogWorker(ILogger<WatchdogWorker> log) { _log = log; }

    /// <summary>
    /// The path is re-read on every access, so a changed environment variable takes effect on the
    /// next check.
    /// </summary>
    private static string AgentPath =>
        Environment.GetEnvironmentVariable("LORVIRIO_AGENT")
        ?? Path.Combine(AppContext.BaseDirectory, AgentProcess + ".exe");

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _log.LogInformation("Watchdog Agent sẵn sàng ({Path})", AgentPath);
        while (!ct.IsCancellationRequested)
        {
            try { EnsureAgent(); }
            catch (Exception ex) { _log.LogWarning(ex, "Không khởi động được Agent"); }
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
    }

    private void EnsureAgent()
    {
        Process[] running = Process.GetProcessesByName(AgentProcess);
        // Only the count matters, so the process handles are released right away.
        foreach (Process p in running) p.Dispose();
        if (running.Length > 0) return;
        string path = AgentPath;
        if (!File.Exists(path))
        {
            if (!_warnedMissing) _log.LogWarning("Không tìm thấy Agent: {Path}", path);
            _warnedMissing = true;
            return;
        }
        // Clearing the flag means a later disappearance of the file is warned about again.
        _warnedMissing = false;
        using Process? started = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
        _log.LogInformation("Đã khởi động Agent (pid {Pid})", started?.Id);
    }
}
