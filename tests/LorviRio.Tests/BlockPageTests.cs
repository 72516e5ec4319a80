/*
 * Starts HttpsBlockServer on the real loopback port 443 and talks to it over TLS, as a browser
 * would. It checks that the leaf certificate carries the requested host name and chains to the CA
 * file on disk, and that the CA file is readable and writable only by its owner. It also checks
 * that the page contains the rendered block page, and that the request path answers ok and queues
 * a webreq event.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using LorviRio.Core.Contracts;
using LorviRio.Service;
using Xunit;

namespace LorviRio.Tests;

public sealed class BlockPageTests
{
    [Fact]
    public async Task HttpsBlockPageHasACertificateForTheSiteFromTheLocalCa()
    {
        var events = new BlockEventQueue();
        var server = new HttpsBlockServer(TestEnv.Log<HttpsBlockServer>(), events);
        await server.StartAsync(default);
        X509Certificate2? leaf = null;
        string page = "";
        // Retries the whole exchange until it succeeds or TestEnv.Until gives up.
        Assert.True(await TestEnv.Until(() =>
        {
            try { (leaf, page) = Get("youtube.com", "/").Result; return true; } catch { return false; }
        }));

        Assert.Equal("youtube.com", leaf!.GetNameInfo(X509NameType.DnsName, false));
        string caFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorviRio", "ca.pfx");
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // CustomRootTrust makes the chain valid only if it ends at this CA, not at a root in the
        // machine store.
        chain.ChainPolicy.CustomTrustStore.Add(X509CertificateLoader.LoadPkcs12FromFile(caFile, "lorvirio-local-ca"));
        Assert.True(chain.Build(leaf));
        // File.GetUnixFileMode is not supported on Windows, so this test needs a Unix platform.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(caFile));
        Assert.StartsWith("HTTP/1.1 200", page);
        Assert.Contains(BlockPage.Render("youtube.com"), page);

        (_, string ok) = await Get("youtube.com", "/__sk_req");
        Assert.EndsWith("{\"ok\":true}", ok);
        Assert.True(events.TryDequeue(out BlockEvent e));
        Assert.Equal(("webreq", "youtube.com"), (e.Kind, e.Title));
        await server.StopAsync(default);
    }

    private static async Task<(X509Certificate2, string)> Get(string host, string path)
    {
        using var tcp = new TcpClient("127.0.0.1", 443);
        // The validation callback accepts any certificate, so the test can inspect the certificate
        // itself afterwards.
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(host);
        await ssl.WriteAsync(System.Text.Encoding.ASCII.GetBytes($"GET {path} HTTP/1.1\r\nHost: {host}\r\n\r\n"));
        // ReadToEnd returns because the server sends Connection: close and then closes the stream.
        string response = await new StreamReader(ssl).ReadToEndAsync();
        return (new X509Certificate2(ssl.RemoteCertificate!), response);
    }
}
