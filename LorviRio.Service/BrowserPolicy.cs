/*
 * Writes and removes browser policy values under HKLM\SOFTWARE\Policies so Chromium-family
 * browsers and Firefox stop using DNS over HTTPS and follow the service's web allowlist.
 * DisableDoH sets fixed values in one pass. ApplyWebRules either installs the list keys or deletes
 * them, depending on the allowlist flag, through helpers that each open HKLM themselves. The class
 * holds no state and each list write replaces what was there, so calls can be repeated.
 */
using Microsoft.Win32;
using Microsoft.Extensions.Logging;

namespace LorviRio.Service;

/// <summary>Browser policy (admin):
/// - DoH off HKLM + Firefox ImportEnterpriseRoots (tin root CA Windows).
/// - Chrome/Edge/Brave/CocCoc URLBlocklist + URLAllowlist: allowlist mode "*" / domain list.
/// - Firefox WebsiteFilter Block &lt;all_urls&gt; + Exceptions.</summary>
public static class BrowserPolicy
{
    /// <summary>
    /// Policy roots for the Chromium-based browsers; ApplyWebRules gives each of them the same
    /// URLBlocklist and URLAllowlist subkeys.
    /// </summary>
    private static readonly string[] ChromiumKeys =
    {
        @"SOFTWARE\Policies\Google\Chrome",
        @"SOFTWARE\Policies\Microsoft\Edge",
        @"SOFTWARE\Policies\BraveSoftware\Brave",
        @"SOFTWARE\Policies\CocCoc\CocCoc"
    };

    public static void DisableDoH(ILogger logger)
    {
        // All writes share one try, so a failure on any key skips the rest and only logs a
        // warning.
        try
        {
            SetStr(@"SOFTWARE\Policies\Google\Chrome", "DnsOverHttpsMode", "off");
            SetStr(@"SOFTWARE\Policies\Microsoft\Edge", "DnsOverHttpsMode", "off");
            SetStr(@"SOFTWARE\Policies\BraveSoftware\Brave", "DnsOverHttpsMode", "off");
            SetStr(@"SOFTWARE\Policies\CocCoc\CocCoc", "DnsOverHttpsMode", "off");
            SetDword(@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Enabled", 0);
            SetDword(@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Locked", 1);
            // Makes Firefox accept roots from the Windows store, including the root CertAuthority
            // installs there.
            SetDword(@"SOFTWARE\Policies\Mozilla\Firefox\Certificates", "ImportEnterpriseRoots", 1);
            logger.LogInformation("Đã tắt DoH + cho Firefox tin root CA Windows");
        }
        catch (Exception ex) { logger.LogWarning(ex, "Không tắt được DoH (thiếu quyền?)"); }
    }

    public static void ApplyWebRules(bool allowlist, IReadOnlyList<string> allow, ILogger logger)
    {
        try
        {
            foreach (string ck in ChromiumKeys)
            {
                // Allowlist mode blocks every URL with "*" and lists the permitted domains as
                // exceptions; with an empty allow list only the "*" entry remains. Otherwise both
                // keys are removed.
                if (allowlist)
                {
                    WriteList(ck + @"\URLBlocklist", new[] { "*" });
                    WriteList(ck + @"\URLAllowlist", allow);
                }
                else
                {
                    DeleteTree(ck + @"\URLBlocklist");
                    DeleteTree(ck + @"\URLAllowlist");
                }
            }
            if (allowlist)
            {
                WriteList(@"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Block", new[] { "<all_urls>" });
                string[] fx = allow.SelectMany(d => new[] { "*://" + d + "/*", "*://*." + d + "/*" }).ToArray();
                WriteList(@"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Exceptions", fx);
            }
            else
            {
                DeleteTree(@"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Block");
                DeleteTree(@"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Exceptions");
            }
            logger.LogInformation(allowlist ? "Web ALLOWLIST: chỉ cho {N} domain" : "Web blocklist (xoá URL policy)", allow.Count);
        }
        catch (Exception ex) { logger.LogWarning(ex, "ApplyWebRules lỗi"); }
    }

    /// <summary>
    /// Existing values are deleted first, so a shorter list leaves no stale entries; items are
    /// stored as string values named from 1, e.g. ["a","b"] becomes 1=a, 2=b.
    /// </summary>
    private static void WriteList(string sub, IReadOnlyList<string> items)
    {
        using var k = Registry.LocalMachine.CreateSubKey(sub);
        if (k == null) return;
        foreach (string n in k.GetValueNames()) k.DeleteValue(n, false);
        for (int i = 0; i < items.Count; i++) k.SetValue((i + 1).ToString(), items[i], RegistryValueKind.String);
    }
    /// <summary>
    /// A missing key is ignored and any other error is swallowed, so clearing never throws to the
    /// caller.
    /// </summary>
    private static void DeleteTree(string sub) { try { Registry.LocalMachine.DeleteSubKeyTree(sub, false); } catch { } }
    private static void SetStr(string sub, string name, string val)
    {
        // CreateSubKey opens the key or creates it along with its parents, so these writes work
        // even where the policy path never existed.
        using var k = Registry.LocalMachine.CreateSubKey(sub); if (k == null) return;
        k.SetValue(name, val, RegistryValueKind.String);
    }
    private static void SetDword(string sub, string name, int val)
    {
        using var k = Registry.LocalMachine.CreateSubKey(sub); if (k == null) return;
        k.SetValue(name, val, RegistryValueKind.DWord);
    }
}
