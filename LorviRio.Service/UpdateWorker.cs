/*
 * Checks the update endpoint at startup and then every six hours. When the advertised version is
 * newer than this assembly's, it downloads the package into the shared data folder and starts
 * msiexec for a quiet install without waiting for it. An error in one check is logged, and the
 * next check still runs.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using LorviRio.Core;
using LorviRio.Core.Contracts;

namespace LorviRio.Service;

/// <summary>Tự cập nhật: lúc khởi động rồi vài giờ một lần hỏi {server}/api/version; bản mới hơn bản đang chạy
/// → tải gói về CommonApplicationData/LorviRio và cài im lặng bằng msiexec.</summary>
public sealed class UpdateWorker : BackgroundService
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorviRio");
    private readonly ILogger<UpdateWorker> _log;

    public UpdateWorker(ILogger<UpdateWorker> log) { _log = log; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _log.LogInformation("Kiểm tra cập nhật tại {Url}/api/version", ServerConfig.BaseUrl);
        while (!ct.IsCancellationRequested)
        {
            try { await CheckAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "Không kiểm tra được cập nhật — thử lại lần sau"); }
            // Cancellation during the delay throws out of the loop, which ends the worker.
            await Task.Delay(TimeSpan.FromHours(6), ct);
        }
    }

    private async Task CheckAsync(CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var info = await http.GetFromJsonAsync<AppVersionInfo>(ServerConfig.BaseUrl + "/api/version", ct);
        if (info is null || !Version.TryParse(info.Version, out Version? latest))
        {
            _log.LogWarning("Máy chủ không trả phiên bản hợp lệ — bỏ qua cập nhật");
            return;
        }
        Version current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        latest = new Version(latest.Major, latest.Minor, Math.Max(latest.Build, 0), Math.Max(latest.Revision, 0));
        if (latest <= current) return;

        Directory.CreateDirectory(Dir);
        string file = Path.Combine(Dir, $"LorviRio-{latest}.msi");
        // The whole package is buffered in memory, and the five-minute client timeout also covers
        // this download.
        await File.WriteAllBytesAsync(file, await http.GetByteArrayAsync(info.Url, ct), ct);
        _log.LogInformation("Cài bản cập nhật {New} (đang chạy {Cur})", latest, current);
        // The using disposes only the Process handle. msiexec keeps running on its own.
        using var p = Process.Start(new ProcessStartInfo("msiexec", $"/i \"{file}\" /qn") { UseShellExecute = false, CreateNoWindow = true });
    }
}
