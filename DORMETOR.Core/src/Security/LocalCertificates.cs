/*
 * Manages a local certificate authority and an HTTPS server certificate kept as files in one
 * folder. LoadOrCreate is the only way to get an instance. It reuses or creates the CA and writes
 * the CA's public form as ca.crt and ca.pem. It then reuses the stored server certificate only if
 * ReissueReason finds nothing wrong with it for the requested names, the clock and the CA;
 * otherwise CreateServer signs a new one. A newly created CA always forces a new server
 * certificate. The result holds the server certificate with its private key, the CA without its
 * key, and flags saying which of the two were created.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Security;

/// <summary>Own CA for the HTTPS interface. The CA is created on first start (-&gt; ca.crt/ca.pem for the
/// user to install on the client devices); the server certificate covers the given DNS names and addresses
/// and is signed by the CA.</summary>
public sealed class LocalCertificates
{
    /// <summary>
    /// Used both in the CA subject and in Describe.
    /// </summary>
    public const string CaCommonName = "DORMETOR local CA";
    /// <summary>CA certificate lifetime.</summary>
    public static readonly TimeSpan CaLifetime = TimeSpan.FromDays(3650);
    /// <summary>
    /// Upper bound only: CreateServer shortens it when the CA expires sooner.
    /// </summary>
    public static readonly TimeSpan ServerLifetime = TimeSpan.FromDays(730);
    /// <summary>renew this long before expiry (30 days)</summary>
    public static readonly TimeSpan RenewBefore = TimeSpan.FromDays(30);
    private const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";
    private const string PfxPassword = "";

    /// <summary>
    /// Private: instances come only from LoadOrCreate, after both certificates have been checked or
    /// created.
    /// </summary>
    private LocalCertificates(string folder, X509Certificate2 ca, X509Certificate2 server, bool caCreated, bool serverCreated)
    {
        Folder = folder;
        CaCertificate = ca;
        ServerCertificate = server;
        CaCreated = caCreated;
        ServerCreated = serverCreated;
    }

    public string Folder { get; }
    public string CaPfxPath => Path.Combine(Folder, "ca.pfx");
    public string CaCrtPath => Path.Combine(Folder, "ca.crt");
    public string CaPemPath => Path.Combine(Folder, "ca.pem");
    public string ServerPfxPath => Path.Combine(Folder, "server.pfx");

    public X509Certificate2 CaCertificate { get; }
    public X509Certificate2 ServerCertificate { get; }
    public bool CaCreated { get; }
    public bool ServerCreated { get; }

    /// <summary>
    /// Rebuilt from the certificate's SAN extension on each access, DNS names first, then IP
    /// addresses.
    /// </summary>
    public IReadOnlyList<string> SubjectNames => SanNames(ServerCertificate).ToList();

    /// <summary>Loads the CA and the server certificate from the folder, creates if missing/corrupt/expiring;
    /// if the subject names changed, the server certificate is reissued.</summary>
    public static LocalCertificates LoadOrCreate(string folder,
        IEnumerable<string> dnsNames, IEnumerable<IPAddress> addresses,
        ILogger? log = null, DateTimeOffset? now = null)
    {
        // Every validity check and every new certificate uses this one instant, so a caller can
        // pass a fixed time.
        var clock = now ?? DateTimeOffset.UtcNow;
        Directory.CreateDirectory(folder);
        var caPath = Path.Combine(folder, "ca.pfx");
        var serverPath = Path.Combine(folder, "server.pfx");

        // Names are trimmed and lowercased, and blanks and duplicates are dropped. For example "
        // PC.lan" and "pc.lan" become one "pc.lan". ReissueReason compares against lowercased SAN
        // names.
        var wantedDns = new List<string>(dnsNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim().ToLowerInvariant()).Distinct());
        var wantedIps = new List<IPAddress>(addresses.Distinct());
        if (wantedDns.Count == 0 && wantedIps.Count == 0)
            throw new ArgumentException("at least one DNS name or IP address is needed for the server certificate");

        // CA
        X509Certificate2? ca = null;
        var caNew = false;
        if (File.Exists(caPath))
        {
            try
            {
                ca = LoadPfx(caPath);
                // The CA is replaced if it has no private key or expires within one day.
                if (!ca.HasPrivateKey || ca.NotAfter < clock.UtcDateTime.AddDays(1))
                {
                    log?.LogWarning("local CA at {Path} has no key or is expired: a new one is created", caPath);
                    ca.Dispose();
                    ca = null;
                }
            }
            catch (Exception ex)
            {
                // Any load failure, such as a corrupt file or an unreadable key, falls through to
                // creating a new CA.
                log?.LogWarning(ex, "local CA at {Path} not readable: a new one is created", caPath);
                ca = null;
            }
        }

        if (ca is null)
        {
            ca = CreateCa(clock);
            WriteAtomic(caPath, ca.Export(X509ContentType.Pfx, PfxPassword));
            caNew = true;
            log?.LogInformation("local CA created: {Thumbprint}, valid until {Until:yyyy-MM-dd}", ca.Thumbprint, ca.NotAfter);
        }

        // always write out the public CA next to it
        var caCrt = Path.Combine(folder, "ca.crt");
        var caPem = Path.Combine(folder, "ca.pem");
        // Public copies are rewritten only with a new CA or when missing; ca.pem gets a trailing
        // newline.
        if (caNew || !File.Exists(caCrt)) WriteAtomic(caCrt, ca.Export(X509ContentType.Cert));
        if (caNew || !File.Exists(caPem)) File.WriteAllText(caPem, ca.ExportCertificatePem() + "\n");

        // server certificate
        X509Certificate2? server = null;
        var serverNew = false;
        // With a new CA the old server certificate is not even loaded, since it was signed by the
        // replaced CA.
        if (!caNew && File.Exists(serverPath))
        {
            try
            {
                server = LoadPfx(serverPath);
                var why = ReissueReason(server, ca, wantedDns, wantedIps, clock);
                if (why != null)
                {
                    log?.LogInformation("server certificate reissued: {Reason}", why);
                    server.Dispose();
                    server = null;
                }
            }
            catch (Exception ex)
            {
                log?.LogWarning(ex, "server certificate at {Path} not readable: a new one is issued", serverPath);
                server = null;
            }
        }

        if (server is null)
        {
            server = CreateServer(ca, wantedDns, wantedIps, clock);
            WriteAtomic(serverPath, server.Export(X509ContentType.Pfx, PfxPassword));
            server.Dispose();
            // Reloaded from the written file, so the returned certificate has the same key storage
            // flags as one loaded on a later start.
            server = LoadPfx(serverPath);
            serverNew = true;
            log?.LogInformation("server certificate issued for {Names}, valid until {Until:yyyy-MM-dd}",
                string.Join(", ", SanNames(server)), server.NotAfter);
        }

        // only the public CA certificate is kept, the private key is released
        var caPublic = X509CertificateLoader.LoadCertificate(ca.Export(X509ContentType.Cert));
        // caPublic came from a Cert export, which holds no private key. The key-bearing CA
        // instance is disposed here.
        ca.Dispose();

        return new LocalCertificates(folder, caPublic, server, caNew, serverNew);
    }

    /// <summary>Why the server certificate must be reissued, or null if it is fine.</summary>
    private static string? ReissueReason(X509Certificate2 server, X509Certificate2 ca,
        List<string> wantedDns, List<IPAddress> wantedIps, DateTimeOffset now)
    {
        // Checks run in order, and the first failing one names the reason.
        if (!server.HasPrivateKey) return "no private key";
        // Renewal starts 30 days early: a certificate expiring in 20 days is reissued.
        if (server.NotAfter < now.UtcDateTime + RenewBefore) return $"expires {server.NotAfter:yyyy-MM-dd}";
        // A certificate is created with NotBefore one day before its creation. This fires only if
        // the clock now reads more than two days before that creation.
        if (server.NotBefore > now.UtcDateTime.AddDays(1)) return "not yet valid (clock moved)";
        if (!IsIssuedBy(server, ca)) return "not issued by the current CA";

        // Only the first SAN extension is examined.
        var san = server.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
        if (san is null) return "no subject alternative names";
        var dns = san.EnumerateDnsNames().Select(n => n.ToLowerInvariant()).ToHashSet();
        var ips = san.EnumerateIPAddresses().ToHashSet();
        // SetEquals ignores order, so reordered names or addresses do not trigger a reissue.
        if (!dns.SetEquals(wantedDns) || !ips.SetEquals(wantedIps))
            return "names changed: had " + string.Join(", ", dns.Concat(ips.Select(i => i.ToString()))) +
                   "; now " + string.Join(", ", wantedDns.Concat(wantedIps.Select(i => i.ToString())));
        return null;
    }

    /// <summary>Is cert signed by ca with a valid signature (expiry is checked by the caller separately)?</summary>
    public static bool IsIssuedBy(X509Certificate2 cert, X509Certificate2 ca)
    {
        // The chain trusts only the given CA, skips revocation and ignores validity dates.
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
        try
        {
            // Exactly leaf plus CA is required, and the root must be this CA by thumbprint, not
            // merely any certificate the chain accepted.
            return chain.Build(cert) && chain.ChainElements.Count == 2 &&
                   chain.ChainElements[1].Certificate.Thumbprint == ca.Thumbprint;
        }
        catch
        {
            // Build errors count as not issued, which leads to a reissue rather than a failed
            // start.
            return false;
        }
    }

    private static X509Certificate2 CreateCa(DateTimeOffset now)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + CaCommonName + ", O=DORMETOR", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // CA flag set with path length 0, so it can sign end-entity certificates but no further
        // CAs; marked critical.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        // Backdated by one day, so devices whose clocks run up to a day behind still accept it.
        return req.CreateSelfSigned(now.AddDays(-1), now + CaLifetime);
    }

    private static X509Certificate2 CreateServer(X509Certificate2 ca, List<string> dnsNames, List<IPAddress> ips, DateTimeOffset now)
    {
        using var rsa = RSA.Create(2048);
        // Picks the first DNS name other than localhost, then any DNS name, then the first IP.
        // ["localhost","pc.lan"] gives "DORMETOR on pc.lan". ips[0] exists here because
        // LoadOrCreate rejects input with neither names nor addresses.
        var cn = dnsNames.FirstOrDefault(n => n != "localhost") ?? dnsNames.FirstOrDefault() ?? ips[0].ToString();
        var req = new CertificateRequest("CN=DORMETOR on " + cn + ", O=DORMETOR", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new(ServerAuthOid) }, false));
        var san = new SubjectAlternativeNameBuilder();
        foreach (var n in dnsNames) san.AddDnsName(n);
        foreach (var ip in ips) san.AddIpAddress(ip);
        req.CertificateExtensions.Add(san.Build(false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        // Links the certificate to the CA's key identifier so clients can match it to the
        // installed CA.
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        // A DER integer with its top bit set would read as negative.
        serial[0] &= 0x7F; // positive
        // Example: with the CA expiring in 100 days, until becomes the CA's NotAfter minus one day
        // instead of now plus 730 days.
        var until = now + ServerLifetime; if (until > ca.NotAfter) until = new DateTimeOffset(ca.NotAfter.ToUniversalTime()).AddDays(-1);
        using var signed = req.Create(ca, now.AddDays(-1), until, serial);
        // req.Create returns a certificate without its private key; this attaches the key
        // generated above.
        return signed.CopyWithPrivateKey(rsa);
    }

    /// <summary>
    /// Keys go into the user key set and are marked exportable.
    /// </summary>
    private static X509Certificate2 LoadPfx(string path) =>
        X509CertificateLoader.LoadPkcs12FromFile(path, PfxPassword,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);

    /// <summary>
    /// Empty when the certificate has no SAN extension.
    /// </summary>
    private static IEnumerable<string> SanNames(X509Certificate2 cert)
    {
        var san = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
        if (san is null) yield break;
        foreach (var n in san.EnumerateDnsNames()) yield return n;
        foreach (var ip in san.EnumerateIPAddresses()) yield return ip.ToString();
    }

    /// <summary>
    /// The content goes to a .tmp file that then replaces the target by a rename. An interrupted
    /// write leaves the .tmp file rather than a truncated target.
    /// </summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, true);
    }

    /// <summary>For the log/Web page: names + CA thumbprint.</summary>
    public string Describe() =>
        $"CA: {CaCommonName}, SHA-1 {CaCertificate.Thumbprint}, valid until {CaCertificate.NotAfter:yyyy-MM-dd} ({CaCrtPath})\n" +
        $"server: {string.Join(", ", SubjectNames)}, valid until {ServerCertificate.NotAfter:yyyy-MM-dd} ({ServerPfxPath})";
}
