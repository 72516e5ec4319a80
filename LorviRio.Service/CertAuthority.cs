/*
 * Keeps one long-lived self-signed root certificate, with its private key on disk, and issues TLS
 * server certificates signed by it for any host name on demand. The constructor loads the root
 * from a PFX in the common application data folder, or generates and saves a new one, then adds
 * its public part to the local machine Trusted Root store. GetLeaf returns a cached per-host
 * certificate, creating it under a lock on first use, so concurrent callers for the same host
 * share one instance.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace LorviRio.Service;

/// <summary>Root CA LorviRio (private) + leaf cert theo từng domain. Root CA được cài vào
/// Trusted Root của máy để trang chặn HTTPS được tin.</summary>
public sealed class CertAuthority
{
    /// <summary>
    /// CommonApplicationData is machine-wide (for example C:\ProgramData on Windows), so every
    /// account resolves the same file path.
    /// </summary>
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorviRio");
    private static readonly string CaPath = Path.Combine(Dir, "ca.pfx");
    private const string CaPass = "lorvirio-local-ca";

    private readonly X509Certificate2 _ca;
    /// <summary>
    /// Keyed case-insensitively, so "Example.com" and "example.com" share one certificate; entries
    /// are never removed.
    /// </summary>
    private readonly Dictionary<string, X509Certificate2> _leaf = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public CertAuthority(ILogger logger)
    {
        // The root must exist before InstallTrusted reads its thumbprint and exports it.
        _ca = LoadOrCreate();
        InstallTrusted(logger);
    }

    private static X509Certificate2 LoadOrCreate()
    {
        try
        {
            if (File.Exists(CaPath))
            {
                // Permissions are reapplied on every load, and a failure there does not stop the
                // load.
                try { KeepToService(CaPath); } catch { }
                // If the file cannot be read or opened with the password, the exception falls
                // through to create a fresh root with a new thumbprint, which replaces the file.
                return new X509Certificate2(CaPath, CaPass, X509KeyStorageFlags.Exportable);
            }
        }
        catch { /* recreate */ }
        using RSA rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=LorviRio Local Root, O=LorviRio",
            rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a CA with no path-length limit; with the critical key usage
        // below, it may sign only certificates and CRLs.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        // Validity starts a day back so small clock differences do not make the new root look
        // not-yet-valid, and it runs ten years.
        X509Certificate2 ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        try
        {
            Directory.CreateDirectory(Dir);
            // An empty file is created and locked down before the key is written, so the PFX never
            // sits on disk with the folder's inherited permissions. Any failure is ignored and the
            // root then lives only in memory, so the next start generates another one.
            File.WriteAllBytes(CaPath, []);
            KeepToService(CaPath);
            File.WriteAllBytes(CaPath, ca.Export(X509ContentType.Pfx, CaPass));
        }
        catch { }
        return ca;
    }

    /// <summary>Khóa riêng của root CA: chỉ service (SYSTEM/Administrators, hoặc chủ file) đọc được.</summary>
    private static void KeepToService(string path)
    {
        // Outside Windows, only the owner gets read and write.
        if (!OperatingSystem.IsWindows()) { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); return; }
        var acl = new FileSecurity();
        // Turns off inheritance and discards inherited rules, so the two full-control entries
        // below are the only access the file grants.
        acl.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(acl);
    }

    private void InstallTrusted(ILogger logger)
    {
        try
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // The thumbprint check keeps restarts from adding duplicate copies of the same root.
            if (store.Certificates.Find(X509FindType.FindByThumbprint, _ca.Thumbprint, false).Count == 0)
            {
                // Exporting as Cert strips the private key, so the store receives only the public
                // certificate.
                using var certOnly = new X509Certificate2(_ca.Export(X509ContentType.Cert));
                store.Add(certOnly);
            }
            logger.LogInformation("Root CA LorviRio đã ở Trusted Root (trang chặn HTTPS được tin)");
        }
        catch (Exception ex) { logger.LogWarning(ex, "Không cài được root CA (cần admin)"); }
    }

    public X509Certificate2 GetLeaf(string host)
    {
        // A blank host still gets a certificate, under a fixed placeholder name.
        if (string.IsNullOrWhiteSpace(host)) host = "blocked.local";
        // The lock makes check, create and store one step, so two threads asking for a new host do
        // not both generate a key.
        lock (_lock)
        {
            if (_leaf.TryGetValue(host, out X509Certificate2? c)) return c;
            var leaf = CreateLeaf(host);
            _leaf[host] = leaf;
            return leaf;
        }
    }

    private X509Certificate2 CreateLeaf(string host)
    {
        using RSA rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + host, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // A non-CA leaf whose key is limited to signatures and key encipherment.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        // This OID is the TLS server-authentication extended key usage.
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        // The host is also placed in the subject alternative name as a DNS entry, which is what
        // browsers match the host against.
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(host);
        req.CertificateExtensions.Add(san.Build(false));
        // A random 16-byte serial gives each issued leaf its own serial number.
        var serial = new byte[16];
        RandomNumberGenerator.Fill(serial);
        using X509Certificate2 signed = req.Create(_ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serial);
        using X509Certificate2 withKey = signed.CopyWithPrivateKey(rsa);
        // Re-importing from PFX gives a certificate whose key comes from the exported bytes rather
        // than the rsa object disposed when this method returns.
        return new X509Certificate2(withKey.Export(X509ContentType.Pfx), (string?)null,
            X509KeyStorageFlags.Exportable);
    }
}
