using System.Diagnostics;
using LorviRio.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace LorviRio.Service;

/// <summary>
/// Chặn app bằng CƯỠNG CHẾ: mỗi cycle quét process; app có rule state "block" hoặc đã vượt
/// LimitMin (thời gian SỬ DỤNG cộng dồn trong ngày, không đếm lúc chưa mở) -> Kill cả cây
/// process. Thời gian dùng được cộng dồn theo thời gian thực giữa hai lần quét và reset khi
/// sang ngày mới.
/// </summary>
public sealed class AppBlocker
{
    private readonly ILogger _logger;
    private readonly BlockEventQueue _events;
    private readonly string _winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private readonly Dictionary<string, double> _usedMin = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _lastReport = new(StringComparer.OrdinalIgnoreCase);
    private DateOnly _day = DateOnly.FromDateTime(DateTime.Now);   // reset cộng dồn theo ngày
    private DateTime _lastTick = DateTime.UtcNow;

    public AppBlocker(ILogger logger, BlockEventQueue events) { _logger = logger; _events = events; }

    /// <summary>App Block CHỈ qua danh sách (.exe): kill process có tên khớp. Exe là
    /// "calc.exe" hoặc "calc" (tên process thực).</summary>
    public void Tick(IReadOnlyList<AppEnforce> apps)
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        if (today != _day) { _day = today; _usedMin.Clear(); }
        DateTime now = DateTime.UtcNow;
        double sliceMin = (now - _lastTick).TotalMinutes;          // thời gian thực đã trôi
        _lastTick = now;
        if (sliceMin < 0 || sliceMin > 5) sliceMin = 0;            // skew đồng hồ / vừa resume
        var byExe = new Dictionary<string, AppEnforce>(StringComparer.OrdinalIgnoreCase);
        foreach (AppEnforce a in apps) { string k = ExeKey(a.Exe); if (k.Length > 0) byExe[k] = a; }
        if (byExe.Count == 0) return;
        var counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // mỗi app chỉ cộng 1 lần / cycle
        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                if (!byExe.TryGetValue(p.ProcessName, out AppEnforce? r)) continue;
                if (IsProtected(p)) continue;
                bool kill = r.State == "block";
                if (r.State == "limit")
                {
                    _usedMin.TryGetValue(p.ProcessName, out double used);   // p.ProcessName = "calc"
                    if (counted.Add(p.ProcessName)) used += sliceMin;   // đếm cộng dồn (vừa có app thì đếm)
                    _usedMin[p.ProcessName] = used;
                    if (used >= r.LimitMin) kill = true;
                }
                if (kill)
                {
                    p.Kill(entireProcessTree: true);
                    _logger.LogInformation("Chặn app {App} ({Exe}) — {Reason}", r.Name, p.ProcessName,
                        r.State == "block" ? "bị chặn" : "hết giờ");
                    ReportBlocked(p.ProcessName, r);
                }
            }
            catch { } finally { p.Dispose(); }
        }
    }

    /// <summary>Báo bố mẹ khi process bị chặn: chỉ khi CHƯA báo gần đây (60s/app) — kill
    /// lặp mỗi cycle sẽ spam thông báo.</summary>
    private void ReportBlocked(string procName, AppEnforce rule)
    {
        DateTime now = DateTime.UtcNow;
        if (_lastReport.TryGetValue(procName, out DateTime prev) && (now - prev).TotalSeconds < 60) return;
        _lastReport[procName] = now;
        _events.Enqueue(new BlockEvent
        {
            Kind = "app",
            Title = rule.Name,
            Reason = rule.State
        });
    }

    private static string ExeKey(string exe)   // "calc.exe" hoặc "calc" -> "calc"
    {
        exe = (exe ?? "").Trim();
        if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe = exe[..^4];
        return exe.ToLowerInvariant();
    }

    private bool IsProtected(Process p)
    {
        if (p.ProcessName.StartsWith("LorviRio", StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            string path = p.MainModule?.FileName ?? "";
            if (path.Length == 0) return true;                              // không đọc được đường dẫn -> KHÔNG kill (an toàn)
            if (_winDir.Length > 0 && path.StartsWith(_winDir, StringComparison.OrdinalIgnoreCase)) return true;  // app hệ thống trong C:\Windows
            return false;                                                   // ngoài thư mục Windows -> chặn được
        }
        catch { return true; }                                              // truy cập bị từ chối (tiến trình protected) -> bỏ qua (an toàn)
    }
}
