using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LorviRio.Core.Contracts;
using LorviRio.Service;
using Xunit;

namespace LorviRio.Tests;

/// <summary>dnsmasq on 127.0.0.1:5353 with stubs/hosts, the upstream that LORVIRIO_DNS_UPSTREAM names.</summary>
public sealed class Upstream : IDisposable
{
    /// <summary>
    /// The empty config plus --no-resolv and --no-hosts leave stubs/hosts as the only source.
    /// Staying in the foreground keeps dnsmasq as this process, so Kill stops it.
    /// </summary>
    private readonly Process _dnsmasq = Process.Start("dnsmasq",
        $"--keep-in-foreground --conf-file=/dev/null --no-resolv --no-hosts --addn-hosts={TestEnv.Root}/stubs/hosts " +
        "--listen-address=127.0.0.1 --bind-interfaces --port=5353 --pid-file=");
    /// <summary>
    /// The field initializer starts dnsmasq first; this fixed half-second wait then gives it time
    /// to start listening.
    /// </summary>
    public Upstream() => Thread.Sleep(500);
    public void Dispose() { _dnsmasq.Kill(); _dnsmasq.WaitForExit(); }
}

public sealed class DnsProxyTests : IClassFixture<Upstream>, IAsyncLifetime
{
    /// <summary>
    /// The store loads any config saved on disk. Each test that depends on rules sets them with
    /// Update first.
    /// </summary>
    private readonly ConfigStore _store = new(TestEnv.Log<ConfigStore>());
    private DnsProxy _dns = null!;

    public async Task InitializeAsync()
    {
        _dns = new DnsProxy(TestEnv.Log<DnsProxy>(), _store);
        await _dns.StartAsync(default);
        // No query is sent until the proxy reports Ready.
        Assert.True(await TestEnv.Until(() => _dns.Ready));
    }

    public async Task DisposeAsync() => await _dns.StopAsync(default);

    [Fact]
    public async Task BlockListedNameSubdomainAndCdnGetLoopbackOthersAreForwarded()
    {
        _store.Update(new EnforcementConfig { WebBlockList = { "youtube.com" } });
        Assert.Equal("127.0.0.1", await Resolve("youtube.com"));
        Assert.Equal("127.0.0.1", await Resolve("m.youtube.com"));
        // Only youtube.com is listed, yet this CDN host is blocked along with it.
        Assert.Equal("127.0.0.1", await Resolve("yt3.ggpht.com"));
        Assert.Equal("127.0.0.1", await Resolve("youtube.com", tcp: true));
        Assert.Equal("127.0.10.1", await Resolve("school.example"));
        Assert.Equal("127.0.10.1", await Resolve("school.example", tcp: true));

        byte[] aaaa = await Ask(Query("youtube.com", 28), tcp: false);
        // Rcode 0 in the low nibble of byte 3, and ANCOUNT 0 in bytes 6 and 7, together mean an
        // empty answer with no error.
        Assert.Equal(0, aaaa[3] & 0x0F);
        Assert.Equal(0, (aaaa[6] << 8) | aaaa[7]);
    }

    [Fact]
    public async Task AllowlistModeForwardsOnlyAllowedNamesWithTheirBundle()
    {
        _store.Update(new EnforcementConfig { WebAllowlist = true, WebAllowList = { "facebook.com", "school.example" } });
        Assert.Equal("127.0.10.1", await Resolve("school.example"));
        // fbcdn.net is not listed, but it passes as part of facebook.com's bundle.
        Assert.Equal("127.0.10.4", await Resolve("fbcdn.net"));
        Assert.Equal("127.0.0.1", await Resolve("youtube.com"));
    }

    [Fact]
    public async Task CategoryAndDohHostsAreBlockedWhileFilteringAndModeOffLetsAllThrough()
    {
        _store.Update(new EnforcementConfig { BlockedCategories = { "gambling" } });
        Assert.Equal("127.0.0.1", await Resolve("bet365.com"));
        // dns.google belongs to no listed category, but it is still blocked while any filtering is
        // active.
        Assert.Equal("127.0.0.1", await Resolve("dns.google"));
        Assert.Equal("127.0.10.2", await Resolve("youtube.com"));

        _store.Update(new EnforcementConfig { WebFilterMode = "off", WebBlockList = { "youtube.com" }, BlockedCategories = { "gambling" } });
        Assert.Equal("127.0.10.2", await Resolve("youtube.com"));
        Assert.Equal("127.0.10.3", await Resolve("bet365.com"));
        // With the mode off, even this host is forwarded.
        Assert.NotEqual("127.0.0.1", await Resolve("dns.google"));
    }

    [Fact]
    public async Task MalformedQuestionGetsFormErr()
    {
        byte[] q = Query("youtube.com", 1);
        // Byte 5 is the low byte of QDCOUNT. The header now claims two questions while only one
        // follows.
        q[5] = 2; // QDCOUNT 2
        byte[] r = await Ask(q, tcp: false);
        Assert.Equal(new[] { q[0], q[1] }, r[..2]);
        // Rcode 1 is FORMERR.
        Assert.Equal(1, r[3] & 0x0F);
    }

    private static byte[] Query(string name, int type)
    {
        var ms = new MemoryStream();
        // Header: ID 0x1234, flags 0x0100 (recursion desired), QDCOUNT 1, all other counts 0.
        ms.Write(new byte[] { 0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
        // "m.youtube.com" becomes length-prefixed labels: 1 m, 7 youtube, 3 com. The terminating 0
        // is written on the next line.
        foreach (string label in name.Split('.')) { ms.WriteByte((byte)label.Length); ms.Write(Encoding.ASCII.GetBytes(label)); }
        // The first 0 ends the name. QTYPE follows as the bytes 0 and type, which only works for
        // types below 256 (1 is A, 28 is AAAA). Then comes QCLASS 1 (IN).
        ms.Write(new byte[] { 0, 0, (byte)type, 0, 1 });
        return ms.ToArray();
    }

    private static async Task<byte[]> Ask(byte[] q, bool tcp)
    {
        if (!tcp)
        {
            using var udp = new UdpClient();
            await udp.SendAsync(q, q.Length, "127.0.0.1", 53);
            return (await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
        }
        using var c = new TcpClient();
        await c.ConnectAsync(IPAddress.Loopback, 53);
        var s = c.GetStream();
        // DNS over TCP prefixes each message with its length as two big-endian bytes.
        await s.WriteAsync(new[] { (byte)(q.Length >> 8), (byte)q.Length }.Concat(q).ToArray());
        var len = new byte[2];
        await s.ReadExactlyAsync(len);
        var r = new byte[(len[0] << 8) | len[1]];
        await s.ReadExactlyAsync(r);
        return r;
    }

    /// <summary>The first A record of the answer, or the rcode when there is none.</summary>
    private static async Task<string> Resolve(string name, bool tcp = false)
    {
        byte[] r = await Ask(Query(name, 1), tcp);
        // Skips the 12-byte header, then walks the question name's labels up to their zero byte.
        int i = 12;
        while (r[i] != 0) i += r[i] + 1;
        // Skips the zero byte, QTYPE and QCLASS: 1 + 2 + 2 = 5.
        i += 5;
        for (int n = (r[6] << 8) | r[7]; n > 0; n--)
        {
            // Only 2-byte compression pointers are handled as answer names.
            i += (r[i] & 0xC0) == 0xC0 ? 2 : throw new InvalidDataException("uncompressed answer name");
            // After the name come type (2 bytes), class (2) and TTL (4), so RDLENGTH sits at
            // offset 8 and the data at offset 10.
            int type = (r[i] << 8) | r[i + 1], len = (r[i + 8] << 8) | r[i + 9];
            if (type == 1) return new IPAddress(r.AsSpan(i + 10, 4)).ToString();
            i += 10 + len;
        }
        // For example, a refused name with no answers returns "rcode 5".
        return "rcode " + (r[3] & 0x0F);
    }
}
