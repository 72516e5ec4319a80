/*
 * Takes enforcement settings from a named pipe, one client at a time. Each client sends a single
 * JSON line. A line that deserializes into an EnforcementConfig is passed to ConfigStore.Update
 * and answered with "ok". Anything else is logged, answered with "error", and leaves the store as
 * it was. After each connection the pipe instance is disposed and a fresh one is created for the
 * next client.
 */
using System.IO.Pipes;
using System.Text.Json;
using LorviRio.Core.Contracts;

namespace LorviRio.Service;

/// <summary>Named pipe nhận cấu hình từ Agent: mỗi kết nối một dòng JSON EnforcementConfig,
/// trả "ok" hoặc "error". Dòng không hợp lệ → giữ nguyên cấu hình hiện tại.</summary>
public sealed class ConfigIpcServer : BackgroundService
{
    public const string PipeName = "LorviRio.Config";
    private readonly ILogger<ConfigIpcServer> _log;
    private readonly ConfigStore _store;

    public ConfigIpcServer(ILogger<ConfigIpcServer> log, ConfigStore store) { _log = log; _store = store; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _log.LogInformation("IPC cấu hình sẵn sàng (pipe {Pipe})", PipeName);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Allowing one server instance works because each loop iteration disposes its
                // instance before the next iteration creates another.
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct);
                // With leaveOpen, disposing the reader or writer does not close the pipe. The
                // pipe's own await using closes it at the end of the iteration.
                using var reader = new StreamReader(pipe, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                string? line = await reader.ReadLineAsync(ct);
                EnforcementConfig? cfg = null;
                // A client that disconnects without a line yields null, which becomes "" and
                // throws JsonException. The literal "null" deserializes to null. Both cases reach
                // the error branch. Replying to a client that has already gone may throw, and the
                // outer catch logs that.
                try { cfg = JsonSerializer.Deserialize<EnforcementConfig>(line ?? ""); } catch (JsonException) { }
                if (cfg is null)
                {
                    _log.LogWarning("Cấu hình từ Agent không hợp lệ: {Line}", line);
                    await writer.WriteLineAsync("error");
                    // The using declarations are scoped to the loop body, so continue still
                    // disposes the writer, reader and pipe.
                    continue;
                }
                _store.Update(cfg);
                await writer.WriteLineAsync("ok");
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "IPC cấu hình lỗi"); }
        }
    }
}
