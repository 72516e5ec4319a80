using System.Diagnostics;

namespace LorviRio.Service;

/// <summary>
/// Content filter chạy quyền SYSTEM.
/// - Lớp hosts: chặn domain theo category bằng file hosts của hệ điều hành → tác động MỌI trình duyệt,
///   kể cả Incognito.
/// </summary>
public sealed class WebFilter
{
    private const string Begin = "# >>> LorviRio >>>";
    private const string End = "# <<< LorviRio <<<";

    static readonly string HostsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    static readonly Dictionary<string, string[]> Category = new()
    {
        ["adult"]   = new[] { "pornhub.com", "xvideos.com", "xnxx.com", "xhamster.com", "redtube.com", "onlyfans.com" },
        ["gambling"]= new[] { "bet365.com", "188bet.com", "w88.com", "fun88.com", "1xbet.com" },
        ["social"]  = new[] { "facebook.com", "tiktok.com", "instagram.com" },
        ["violence"]= new[] { "liveleak.com" },
    };

    public IEnumerable<string> DomainsForCategories(IEnumerable<string> cats)
        => (cats ?? Enumerable.Empty<string>()).SelectMany(c => Category.TryGetValue(c, out var a) ? a : Array.Empty<string>());

    private string _lastBlock = "\0"; // chuỗi khối cuối đã ghi — bằng nhau thì KHÔNG ghi lại

    public void Apply(IEnumerable<string> domains)
    {
        var clean = domains.Select(Norm).Where(d => d.Length > 0).Distinct().OrderBy(d => d).ToList();
        var block = string.Join("\n", clean.SelectMany(d => new[] { "127.0.0.1 " + d, "127.0.0.1 www." + d }));

        if (block == _lastBlock) return; // nội dung KHÔNG ĐỔI → bỏ qua, KHÔNG ghi/flush DNS

        try
        {
            var cur = File.Exists(HostsPath) ? File.ReadAllText(HostsPath) : "";
            cur = StripSection(cur).TrimEnd();
            if (clean.Count > 0)
                cur += "\n" + Begin + "\n" + block + "\n" + End + "\n";
            else
                cur += "\n";
            File.WriteAllText(HostsPath, cur);
            FlushDns();
            _lastBlock = block;
        }
        catch { /* AV có thể khoá hosts → bỏ qua, không phá máy */ }
    }

    private static string Norm(string d)
    {
        d = (d ?? "").Trim().ToLowerInvariant();
        if (d.StartsWith("http://")) d = d[7..];
        if (d.StartsWith("https://")) d = d[8..];
        if (d.StartsWith("www.")) d = d[4..];
        var i = d.IndexOf('/');
        if (i >= 0) d = d[..i];
        return Uri.CheckHostName(d) == UriHostNameType.Dns ? d : "";
    }

    static string StripSection(string content)
    {
        var begin = content.IndexOf(Begin, StringComparison.Ordinal);
        var end = content.IndexOf(End, StringComparison.Ordinal);
        if (begin >= 0 && end > begin)
            return content.Remove(begin, (end - begin) + End.Length);
        return content;
    }

    public void Clear()
    {
        try
        {
            if (!File.Exists(HostsPath)) return;
            var cur = StripSection(File.ReadAllText(HostsPath)).TrimEnd() + "\n";
            File.WriteAllText(HostsPath, cur);
            FlushDns();
            _lastBlock = "\0"; // mở khoá bộ đệm để lần sau Apply lại
        }
        catch { }
    }

    internal static void FlushDns()
    {
        try
        {
            var psi = new ProcessStartInfo("ipconfig", "/flushdns")
            { CreateNoWindow = true, UseShellExecute = false };
            Process.Start(psi)?.Dispose();
        }
        catch { }
    }
}
