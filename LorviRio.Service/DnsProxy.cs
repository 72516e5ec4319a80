using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LorviRio.Core;
using LorviRio.Core.Contracts;

namespace LorviRio.Service;

/// <summary>
/// DNS Proxy.
/// Nhận mọi truy vấn DNS trên 127.0.0.1:53 (UDP và TCP). Miền được phép → chuyển tiếp tới DNS thật;
/// còn lại → trả A=127.0.0.1, nên trình duyệt chỉ tới được máy cục bộ.
/// </summary>
public sealed class DnsProxy : BackgroundService
{
    private readonly ILogger<DnsProxy> _log;
    private readonly ConfigStore _store;
    private readonly WebFilter _web = new();
    // LORVIRIO_DNS_UPSTREAM (host:port) thay cho hai DNS công cộng mặc định.
    private static readonly IPEndPoint[] Upstream =
        Environment.GetEnvironmentVariable("LORVIRIO_DNS_UPSTREAM") is { Length: > 0 } up
            ? new[] { IPEndPoint.Parse(up) }
            : new IPEndPoint[]
    {
        new(IPAddress.Parse("8.8.8.8"), 53), new(IPAddress.Parse("1.1.1.1"), 53)
    };
    private static readonly string[] AlwaysAllow = { "filter-portal.example", "localhost", "in-addr.arpa", "ip6.arpa" };

    // Miền DoH/mã hóa DNS — bị chặn khi đang khóa Allowlist hoặc khi lọc web đang bật và có danh sách chặn/danh mục.
    // Trình duyệt dùng DoH lấy IP thẳng từ dns.google / cloudflare-dns.com... nên lách được DNS proxy cục bộ
    // ⇒ phải chặn các miền này ở mức DNS.
    private static readonly string[] DohHosts =
    {
        "dns.google", "dns.google.com", "cloudflare-dns.com", "mozilla.cloudflare-dns.com",
        "chrome.cloudflare-dns.com", "one.one.one.one", "dns.quad9.net", "doh.opendns.com",
        "dns.adguard.com", "dns.adguard-dns.com", "doh.cleanbrowsing.org", "dns.nextdns.io",
        "doh.dns.sb", "dns.alidns.com", "doh.pub", "dns10.quad9.net"
    };

    // Miền phụ đi kèm siêu ứng dụng, được cho phép thêm khi đang khóa Allowlist.
    private static readonly Dictionary<string, string[]> AllowBundle = new()
    {
        ["facebook.com"] = new[] { "fbcdn.net", "facebook.net", "fbsbx.com", "fb.com", "messenger.com" },
        ["youtube.com"] = new[] { "ytimg.com", "googlevideo.com", "ggpht.com", "youtu.be", }
    };
    // Phạm vi mã nguồn YouTube/Facebook có thể gọi xuống (CDN kèm theo)
    private static readonly Dictionary<string, string[]> BlockBundle = new(StringComparer.OrdinalIgnoreCase)
    {
        ["youtube.com"] = new[] { "googlevideo.com", "ytimg.com", "ggpht.com", "youtubei.googleapis.com", "youtube-nocookie.com", "yt3.ggpht.com" },
        ["facebook.com"] = new[] { "fbcdn.net", "facebook.net", "fbsbx.com" },
        ["tiktok.com"] = new[] { "tiktokcdn.com", "tiktokv.com", "byteoversea.com", "ibytedtos.com" },
        ["instagram.com"] = new[] { "cdninstagram.com", "fbcdn.net" }
    };
    /// <summary>Đã sẵn sàng (proxy đang lắng nghe trên 127.0.0.1:53).</summary>
    public bool Ready { get; private set; }
    public DnsProxy(ILogger<DnsProxy> log, ConfigStore store) { _log = log; _store = store; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try { await Task.WhenAll(ServeUdp(ct), ServeTcp(ct)); }
        catch (OperationCanceledException) { } catch (Exception e) { _log.LogWarning(e, "DnsProxy dừng"); }
        Ready = false;
    }

    private async Task ServeUdp(CancellationToken ct)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));
        Ready = true;
        _log.LogInformation("DNS proxy sẵn sàng (UDP+TCP 127.0.0.1:53)");
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(ct); } catch (OperationCanceledException) { break; } catch { continue; }
            _ = Task.Run(async () =>
            {
                try { var resp = await Handle(r.Buffer, ct); if (resp != null) await udp.SendAsync(resp, resp.Length, r.RemoteEndPoint); } catch { }
            }, ct);
        }
    }

    /// <summary>DNS qua TCP (RFC 1035: mỗi tin nhắn prefix 2 byte độ dài). Một số ứng dụng dùng TCP → cũng phải trả block.</summary>
    private async Task ServeTcp(CancellationToken ct)
    {
        var tcp = new TcpListener(IPAddress.Loopback, 53);
        tcp.Start();
        ct.Register(() => { try { tcp.Stop(); } catch { } });
        while (!ct.IsCancellationRequested)
        {
            TcpClient cli;
            try { cli = await tcp.AcceptTcpClientAsync(ct); } catch (OperationCanceledException) { break; } catch { continue; }
            _ = Task.Run(async () =>
            {
                using (cli)
                {
                    try
                    {
                        var s = cli.GetStream();
                        var lenBuf = new byte[2];
                        if (!await ReadExact(s, lenBuf, 2, ct)) return;
                        int len = (lenBuf[0] << 8) | lenBuf[1];
                        if (len <= 0 || len > 65535) return;
                        var msg = new byte[len];
                        if (!await ReadExact(s, msg, len, ct)) return;
                        var resp = await Handle(msg, ct);
                        if (resp == null) return;
                        var outp = new byte[resp.Length + 2];
                        outp[0] = (byte)(resp.Length >> 8); outp[1] = (byte)resp.Length;
                        Buffer.BlockCopy(resp, 0, outp, 2, resp.Length);
                        await s.WriteAsync(outp, ct);
                    }
                    catch { }
                }
            }, ct);
        }
    }

    private static async Task<bool> ReadExact(NetworkStream s, byte[] buf, int n, CancellationToken ct)
    {
        int o = 0;
        while (o < n) { int r = await s.ReadAsync(buf.AsMemory(o, n - o), ct); if (r <= 0) return false; o += r; }
        return true;
    }

    private async Task<byte[]?> Handle(byte[] q, CancellationToken ct)
    {
        if (q.Length < 13) return null;
        if (!TryParseQuestion(q, out var domain, out var qtype, out var qEnd))
        {
            return BuildError(q, 1); // không phải câu hỏi tiêu chuẩn → trả FORMERR, không chuyển tiếp
        }
        if (domain.Length == 0 || IsAllowed(domain)) return await Forward(q, ct); // gốc "." → chuyển tiếp
        return BuildBlock(q, qtype, qEnd);
    }

    // Phản hồi chỉ có header: giữ ID, opcode, RD; QR=1 RA=1 và mã lỗi rcode.
    private static byte[] BuildError(byte[] q, byte rcode)
    {
        var r = new byte[12];
        r[0] = q[0]; r[1] = q[1];
        r[2] = (byte)(0x80 | (q[2] & 0x79));
        r[3] = (byte)(0x80 | (rcode & 0x0F));
        return r;
    }

    private bool IsAllowed(string domain)
    {
        if (InSet(domain, AlwaysAllow)) return true;
        var cfg = _store.Current;
        if (cfg is null) return true;
        // Đang lọc: miền DoH lách DNS cục bộ → chặn ở mức DNS (trả block cho cả miền & con).
        if ((cfg.WebAllowlist || (!string.Equals(cfg.WebFilterMode, "off", StringComparison.OrdinalIgnoreCase)
             && (cfg.WebBlockList.Count > 0 || cfg.BlockedCategories.Count > 0))) && InSet(domain, DohHosts))
            return false;
        if (cfg.WebAllowlist) return InSet(domain, ExpandAllow(cfg.WebAllowList)); // + bundle phụ thuộc
        if (string.Equals(cfg.WebFilterMode, "off", StringComparison.OrdinalIgnoreCase)) return true; // mode tắt → cho qua
        if (InSet(domain, cfg.WebAllowList)) return true;
        // Danh sách đen: WebBlockList + miền theo danh mục bị chặn, mở rộng kèm các miền phụ thuộc.
        var block = cfg.WebBlockList.Concat(_web.DomainsForCategories(cfg.BlockedCategories)).SelectMany(ExpandBlock);
        return !InSet(domain, block);
    }

    // Giữ miền gốc và thêm các miền phụ thuộc (ví dụ yt3.ggpht.com khi chặn youtube.com)
    private static IEnumerable<string> ExpandBlock(string d)
    {
        yield return d;
        if (BlockBundle.TryGetValue(d.ToLowerInvariant(), out var more))
            foreach (var m in more) yield return m;
    }

    // Allowlist gồm miền gốc VÀ các miền phụ đi kèm của siêu ứng dụng
    // (chỉ cho phép "facebook.com" → cũng giải fbcdn.net, facebook.net, ... bằng DNS thật).
    private static IEnumerable<string> ExpandAllow(IEnumerable<string> allow)
    {
        foreach (var d in allow)
        {
            yield return d;
            if (AllowBundle.TryGetValue(d.ToLowerInvariant(), out var more))
                foreach (var m in more) yield return m;
        }
    }

    private static bool InSet(string domain, IEnumerable<string> set)
    {
        foreach (var raw in set)
        {
            var d = raw.Trim().ToLowerInvariant();
            if (d.Length == 0) continue;
            if (domain == d || domain.EndsWith("." + d, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    // ---------------- DNS (RFC 1035) ----------------
    private static bool TryParseQuestion(byte[] m, out string domain, out int qtype, out int qEnd)
    {
        domain = ""; qtype = 0; qEnd = 0;
        try
        {
            if (((m[4] << 8) | m[5]) != 1) return false; // chỉ xử lý đúng một câu hỏi
            var sb = new StringBuilder();
            int i = 12;
            while (true)
            {
                if (i >= m.Length) return false;
                int l = m[i++];
                if (l == 0) break;
                if ((l & 0xC0) != 0) return false; // con trỏ nén trong phần hỏi → không xử lý
                if (i + l > m.Length) return false;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.ASCII.GetString(m, i, l));
                i += l;
            }
            if (i + 4 > m.Length) return false;
            qtype = (m[i] << 8) | m[i + 1];
            qEnd = i + 4;
            domain = sb.ToString().ToLowerInvariant();
            return true;
        }
        catch { return false; }
    }

    private static byte[] BuildBlock(byte[] q, int qtype, int qEnd)
    {
        bool a = qtype == 1; // A
        var ms = new MemoryStream();
        ms.WriteByte(q[0]); ms.WriteByte(q[1]);          // ID
        ms.WriteByte(0x81); ms.WriteByte(0x80);          // QR=1 RD=1 RA=1
        ms.WriteByte(0); ms.WriteByte(1);                 // QDCOUNT=1
        ms.WriteByte(0); ms.WriteByte((byte)(a ? 1 : 0)); // ANCOUNT
        ms.WriteByte(0); ms.WriteByte(0); ms.WriteByte(0); ms.WriteByte(0); // NS/AR
        ms.Write(q, 12, qEnd - 12);                       // echo question (giữ miền)
        if (a)
        {
            ms.WriteByte(0xC0); ms.WriteByte(12);         // name = pointer tới question
            ms.WriteByte(0); ms.WriteByte(1);             // TYPE A
            ms.WriteByte(0); ms.WriteByte(1);             // CLASS IN
            ms.WriteByte(0); ms.WriteByte(0); ms.WriteByte(0); ms.WriteByte(0); // TTL 0
            ms.WriteByte(0); ms.WriteByte(4);             // RDLEN 4
            ms.WriteByte(127); ms.WriteByte(0); ms.WriteByte(0); ms.WriteByte(1); // 127.0.0.1
        }
        return ms.ToArray();
    }

    private static async Task<byte[]?> Forward(byte[] q, CancellationToken ct)
    {
        foreach (var up in Upstream)
        {
            try
            {
                using var c = new UdpClient();
                await c.SendAsync(q, q.Length, up);
                var recv = c.ReceiveAsync(ct).AsTask();
                if (await Task.WhenAny(recv, Task.Delay(3000, ct)) == recv) return (await recv).Buffer;
            }
            catch { }
        }
        return null;
    }
}
