/*
 * Hands out pending block events over an outbound-only named pipe. Each connecting client receives
 * every event queued at that moment, one JSON line each. The pipe is then closed and recreated for
 * the next client.
 */
using System.IO.Pipes;
using System.Text.Json;
using LorviRio.Core.Contracts;

namespace LorviRio.Service;

/// <summary>Named pipe để Agent lấy các BlockEvent đang chờ: mỗi kết nối nhận hết hàng đợi,
/// mỗi sự kiện một dòng JSON, rồi đóng.</summary>
public sealed class IpcServer : BackgroundService
{
    public const string PipeName = "LorviRio.Events";
    private readonly ILogger<IpcServer> _log;
    private readonly BlockEventQueue _events;

    public IpcServer(ILogger<IpcServer> log, BlockEventQueue events) { _log = log; _events = events; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _log.LogInformation("IPC sự kiện sẵn sàng (pipe {Pipe})", PipeName);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.Out, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct);
                // Disposing the writer at the end of the iteration closes the pipe, which the
                // client sees as end of stream.
                await using var writer = new StreamWriter(pipe);
                // The loop drains until the queue is empty, so events queued while writing go out
                // on the same connection.
                while (_events.TryDequeue(out BlockEvent e))
                    await writer.WriteLineAsync(JsonSerializer.Serialize(e));
                await writer.FlushAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "IPC sự kiện lỗi"); }
        }
    }
}
