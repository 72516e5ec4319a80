/*
 * Runs a hosted background loop that answers every plain-HTTP request on port 80 with the
 * blocked-site page or, for the request endpoint, a small JSON acknowledgement. ExecuteAsync owns
 * the HttpListener and hands each accepted context to Handle on the thread pool. Handle derives
 * the domain from the Host header and passes it to the static Answer, whose events go into the
 * BlockEventQueue that AppBlocker also fills. If the listener cannot start, the task logs a
 * warning and ends without retrying.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LorviRio.Core.Contracts;

namespace LorviRio.Service;

/// <summary>HttpListener :80 serve trang chặn web (admin). Host header -> {DOMAIN}.
/// /__sk_req -> enqueue event "webreq" để báo bố mẹ.</summary>
public class BlockPageServer : BackgroundService
{
    private readonly ILogger<BlockPageServer> _logger;
    private readonly BlockEventQueue _events;

    public BlockPageServer(ILogger<BlockPageServer> logger, BlockEventQueue events)
    { _logger = logger; _events = events; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        HttpListener listener;
        try
        {
            listener = new HttpListener();
            // The + wildcard accepts any Host value, so one listener serves the page for every
            // domain; binding it needs administrator rights or a URL reservation.
            listener.Prefixes.Add("http://+:80/");
            listener.Start();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Không mở được trang chặn (cần admin / port 80 bận) — hosts vẫn chặn (báo lỗi kết nối)");
            return;
        }
        _logger.LogInformation("Trang chặn web sẵn sàng (http://+:80)");
        // Stopping the listener on cancellation makes a pending GetContextAsync throw, which is
        // how the loop exits instead of waiting for one more request.
        ct.Register(() => { try { listener.Stop(); } catch { } });
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext c;
            try { c = await listener.GetContextAsync(); } catch { break; }
            // Fire-and-forget: requests are served concurrently and the loop returns to accepting
            // at once; Handle catches its own exceptions, so none escape the discarded task.
            _ = Task.Run(() => Handle(c));
        }
        try { listener.Stop(); } catch { }
    }

    private void Handle(HttpListenerContext c)
    {
        // Any failure, including a client that disconnects mid-write, aborts the connection
        // instead of sending a partial reply.
        try
        {
            // UserHostName is the Host header; splitting on ':' drops a port, so
            // "example.com:8080" becomes "example.com".
            string domain = (c.Request.UserHostName ?? c.Request.Url?.Host ?? "trang này").Split(':')[0];
            string path = c.Request.Url?.AbsolutePath ?? "/";
            var (body, contentType) = Answer(domain, path, _events);
            Write(c, body, contentType);
        }
        catch { c.Response.Abort(); }
    }

    /// <summary>Trả lời chung cho trang chặn HTTP và HTTPS: /__sk_req -> báo bố mẹ; còn lại -> trang chặn.</summary>
    internal static (string Body, string ContentType) Answer(string domain, string path, BlockEventQueue events)
    {
        // AbsolutePath excludes the query string, and the prefix test also matches longer paths
        // such as /__sk_req/x; each match enqueues one event.
        if (path.StartsWith("/__sk_req", StringComparison.OrdinalIgnoreCase))
        {
            events.Enqueue(new BlockEvent { Kind = "webreq", Title = domain, Reason = "request" });
            return ("{\"ok\":true}", "application/json");
        }
        return (BlockPage.Render(domain), "text/html; charset=utf-8");
    }

    private static void Write(HttpListenerContext c, string body, string contentType)
    {
        byte[] buf = Encoding.UTF8.GetBytes(body);
        c.Response.StatusCode = 200;
        c.Response.ContentType = contentType;
        // Every answer is status 200 with no-store, so a browser fetches the page again on each
        // visit instead of replaying a cached copy.
        c.Response.Headers["Cache-Control"] = "no-store";
        // Content length is set before writing, and closing the output stream completes the
        // response.
        c.Response.ContentLength64 = buf.LongLength;
        c.Response.OutputStream.Write(buf, 0, buf.Length);
        c.Response.OutputStream.Close();
    }
}
