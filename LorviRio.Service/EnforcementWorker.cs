using LorviRio.Core.Contracts;

namespace LorviRio.Service;

public class EnforcementWorker : BackgroundService
{
    private readonly ILogger<EnforcementWorker> _logger;
    private readonly ConfigStore _store;
    private readonly WebFilter _web = new();
    private readonly DnsProxy _dns;
    private readonly ConnectionKiller _killer;
    private readonly AppBlocker _apps;
    private bool _warnedStale;
    private long _appliedVersion = -1;

    public EnforcementWorker(ILogger<EnforcementWorker> logger, ConfigStore store,
                             BlockEventQueue events, DnsProxy dns)
    {
        _logger = logger;
        _store = store;
        _dns = dns;
        _killer = new ConnectionKiller(logger);
        _apps = new AppBlocker(logger, events);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Tắt DNS-over-HTTPS toàn cục (policy) để trình duyệt theo DNS ở OS → lọc web chạy cho mọi client
        BrowserPolicy.DisableDoH(_logger);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var cfg = _store.Current;
                if (cfg is not null)
                {
                    if (_store.Version != _appliedVersion)
                    {
                        _appliedVersion = _store.Version;
                        ApplyWeb(cfg);
                        _logger.LogInformation("Đã áp dụng cấu hình v{V}", _appliedVersion);
                    }

                    // Có lọc web thì ép OS dùng DNS proxy + chặn QUIC; không thì trả lại cấu hình gốc.
                    EnsureDns(cfg);

                    _killer.Tick(cfg);

                    // Allowlist app từ config cũ (chưa đồng bộ từ Agent) thì không cưỡng chế app.
                    if (cfg.AppAllowlist && !_store.SyncedFromAgent)
                    {
                        if (!_warnedStale)
                        {
                            _warnedStale = true;
                            _logger.LogWarning("Bỏ qua cưỡng chế app: allowlist từ config CŨ — chờ Agent đồng bộ rule hiện tại từ server.");
                        }
                    }
                    else
                    {
                        _apps.Tick(cfg.Apps);
                    }
                }
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Vòng cưỡng chế lỗi"); }
            try { await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken); } catch (OperationCanceledException) { }
        }
        // Tắt service = trả lại trạng thái gốc
        _web.Clear();
        NetworkConfig.Restore(_logger);
        FirewallGuard.Unblock(_logger);
    }

    private void ApplyWeb(EnforcementConfig cfg)
    {
        // Lọc web chạy ở tầng DNS (DnsProxy) — gỡ rule chặn cũ ở policy trình duyệt.
        BrowserPolicy.ApplyWebRules(false, Array.Empty<string>(), _logger);
        _web.Clear();
        BrowserPolicy.DisableDoH(_logger);
        NetworkConfig.FlushDns();
    }

    internal static bool IsFiltering(EnforcementConfig cfg) =>
        cfg.WebAllowlist || (!string.Equals(cfg.WebFilterMode, "off", StringComparison.OrdinalIgnoreCase)
                             && (cfg.WebBlockList.Count > 0 || cfg.BlockedCategories.Count > 0));

    /// <summary>DNS proxy + ép OS + chặn QUIC tùy lọc web có cần không (cả bật lẫn tự tắt).</summary>
    private void EnsureDns(EnforcementConfig cfg)
    {
        if (IsFiltering(cfg) && _dns.Ready) { NetworkConfig.Apply(_logger); FirewallGuard.BlockQuic(_logger); }
        else { NetworkConfig.Restore(_logger); FirewallGuard.Unblock(_logger); }
    }
}

/// <summary>Chặn UDP 443 (QUIC) khi lọc web bật — trình duyệt buộc thử DoH/QUIC sẽ fallback TCP-DNS, ăn lọc.</summary>
public static class FirewallGuard
{
    private const string RuleName = "LorviRio Block QUIC";
    private static bool _on;

    public static void BlockQuic(ILogger log)
    {
        if (_on) return;
        Netsh($"advfirewall firewall delete rule name=\"{RuleName}\"");
        Netsh($"advfirewall firewall add rule name=\"{RuleName}\" dir=out action=block protocol=UDP remoteport=443 profile=any");
        _on = true;
        log.LogInformation("Đã chặn QUIC (UDP 443) — trình duyệt buộc dùng TCP để lọc web ăn.");
    }

    public static void Unblock(ILogger log)
    {
        if (!_on) return;
        Netsh($"advfirewall firewall delete rule name=\"{RuleName}\"");
        _on = false;
        log.LogInformation("Đã bỏ chặn QUIC.");
    }

    internal static void Netsh(string args)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", args) { CreateNoWindow = true, UseShellExecute = false };
            using var p = System.Diagnostics.Process.Start(psi); p?.WaitForExit(5000);
        }
        catch { }
    }
}
