using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LorviRio.Service;

/// <summary>Ép DNS IPv4 của mọi card mạng đang chạy về DNS proxy 127.0.0.1 khi lọc web bật;
/// ghi nhớ DNS gốc để trả lại khi lọc tắt hoặc service dừng.</summary>
public static class NetworkConfig
{
    private static readonly Dictionary<string, List<IPAddress>> _original = new();
    private static bool _on;

    public static void Apply(ILogger log)
    {
        if (_on) return;
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            // Only IPv4 servers are recorded, and only IPv4 settings are changed. IPv6 DNS is left
            // as it was.
            _original[nic.Name] = nic.GetIPProperties().DnsAddresses
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
            FirewallGuard.Netsh($"interface ipv4 set dnsservers name=\"{nic.Name}\" source=static address=127.0.0.1 register=none validate=no");
        }
        _on = true;
        log.LogInformation("Đã ép DNS của {N} card mạng về 127.0.0.1", _original.Count);
    }

    public static void Restore(ILogger log)
    {
        if (!_on) return;
        foreach ((string name, List<IPAddress> dns) in _original)
        {
            // An adapter that had no IPv4 servers recorded is switched back to DHCP-supplied DNS.
            if (dns.Count == 0) { FirewallGuard.Netsh($"interface ipv4 set dnsservers name=\"{name}\" source=dhcp"); continue; }
            FirewallGuard.Netsh($"interface ipv4 set dnsservers name=\"{name}\" source=static address={dns[0]} register=none validate=no");
            // For recorded servers [a, b, c]: a is set statically, b is added at index 2 and c at
            // index 3, which keeps their original order.
            for (int i = 1; i < dns.Count; i++)
                FirewallGuard.Netsh($"interface ipv4 add dnsservers name=\"{name}\" address={dns[i]} index={i + 1} validate=no");
        }
        _original.Clear();
        _on = false;
        log.LogInformation("Đã trả lại DNS gốc");
    }

    public static void FlushDns() => WebFilter.FlushDns();
}
