using System.Text.Json;
using LorviRio.Core.Contracts;

namespace LorviRio.Service;

/// <summary>Cấu hình cưỡng chế hiện tại. Agent gửi cấu hình mới qua ConfigIpcServer; cấu hình được lưu
/// xuống đĩa để lần khởi động sau cưỡng chế ngay, trước khi Agent kết nối (lúc đó SyncedFromAgent = false).</summary>
public sealed class ConfigStore
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorviRio");
    private static readonly string FilePath = Path.Combine(Dir, "config.json");

    private readonly ILogger<ConfigStore> _log;
    private readonly object _lock = new();
    private EnforcementConfig? _current;
    private long _version;
    private bool _synced;

    public ConfigStore(ILogger<ConfigStore> log)
    {
        _log = log;
        try
        {
            if (File.Exists(FilePath))
                _current = JsonSerializer.Deserialize<EnforcementConfig>(File.ReadAllText(FilePath));
        }
        catch (Exception ex) { _log.LogWarning(ex, "Không đọc được cấu hình đã lưu"); }
    }

    public EnforcementConfig? Current { get { lock (_lock) return _current; } }
    public long Version { get { lock (_lock) return _version; } }
    public bool SyncedFromAgent { get { lock (_lock) return _synced; } }

    /// <summary>Nhận cấu hình mới từ Agent: tăng Version và lưu lại cho lần khởi động sau.</summary>
    public void Update(EnforcementConfig cfg)
    {
        lock (_lock) { _current = cfg; _version++; _synced = true; }
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(cfg));
        }
        catch (Exception ex) { _log.LogWarning(ex, "Không lưu được cấu hình"); }
    }
}
