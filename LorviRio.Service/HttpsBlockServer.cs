/*
 * Listens on loopback port 443 and answers every TLS connection with the block page. Each accepted
 * client is handled on its own task. The handshake picks a certificate from CertAuthority by the
 * SNI name, then the request line and headers are read. The domain comes from the Host header, or
 * else from the SNI name. BlockPageServer.Answer builds the body, which goes back as a single
 * HTTP/1.1 response before the connection is closed.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using LorviRio.Core.Contracts;

namespace LorviRio.Service;

/// <summary>TLS :443 serve trang chặn cho miền HTTPS bị DnsProxy trỏ về 127.0.0.1: leaf cert theo SNI
/// (ký bởi root CA LorviRio), rồi trả lời như BlockPageServer. /__sk_req -> enqueue event "webreq".</summary>
public class HttpsBlockServer : BackgroundService
{
    private readonly ILogger<HttpsBlockServer> _logger;
    private readonly BlockEventQueue _events;

    public HttpsBlockServer(ILogger<HttpsBlockServer> logger, BlockEventQueue events)
    { _logger = logger; _events = events; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        CertAuthority ca;
        TcpListener listener;
        try
        {
            // CertAuthority creation shares this try with the bind. If either fails, the service
            // logs a warning and returns without retrying.
            ca = new CertAuthority(_logger);
            listener = new TcpListener(IPAddress.Loopback, 443);
            listener.Start();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Không mở được trang chặn HTTPS (cần admin / port 443 bận) — trình duyệt báo lỗi kết nối");
            return;
        }
        _logger.LogInformation("Trang chặn HTTPS sẵn sàng (https://127.0.0.1:443)");
        // Stopping the listener on cancellation makes a pending accept fail, which ends the loop
        // below.
        ct.Register(() => { try { listener.Stop(); } catch { } });
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            // Any accept failure, not only cancellation, ends the loop for good.
            try { c = await listener.AcceptTcpClientAsync(ct); } catch { break; }
            // The task is not awaited. Handle catches every exception itself.
            _ = Task.Run(() => Handle(c, ca, ct));
        }
    }

    private async Task Handle(TcpClient c, CertAuthority ca, CancellationToken ct)
    {
        using (c)
        {
            try
            {
                await using var ssl = new SslStream(c.GetStream());
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificateSelectionCallback = (_, sni) => ca.GetLeaf(sni ?? "")
                }, ct);
                using var reader = new StreamReader(ssl, Encoding.ASCII, false, 1024, leaveOpen: true);
                string[] request = ((await reader.ReadLineAsync(ct)) ?? "").Split(' ');
                string domain = ssl.TargetHostName;
                // Headers are read up to the blank line or end of stream. The last Host header
                // wins, with any port cut off, so "Host: youtube.com:443" gives "youtube.com".
                for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync(ct));)
                    if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) domain = line[5..].Trim().Split(':')[0];
                // If neither Host nor SNI supplied a name, a fixed display text is passed instead.
                if (domain.Length == 0) domain = "trang này";
                // The second token of the request line is the path: "GET /__sk_req HTTP/1.1" gives
                // "/__sk_req". A line with no space falls back to "/".
                var (body, contentType) = BlockPageServer.Answer(domain, request.Length > 1 ? request[1] : "/", _events);
                await Write(ssl, body, contentType, ct);
            }
            catch { }
        }
    }

    private static async Task Write(SslStream s, string body, string contentType, CancellationToken ct)
    {
        byte[] buf = Encoding.UTF8.GetBytes(body);
        string head = $"HTTP/1.1 200 OK\r\nContent-Type: {contentType}\r\nCache-Control: no-store\r\n" +
                      $"Content-Length: {buf.Length}\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        await s.WriteAsync(buf, ct);
    }
}
