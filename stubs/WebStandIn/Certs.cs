// The stand-in's own certificate authority and the per-host TLS certificates it signs.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WebStandIn;

public static class Certs
{
    static readonly Lazy<X509Certificate2> Ca = new(LoadOrCreateCa);
    static readonly ConcurrentDictionary<string, Lazy<SslStreamCertificateContext>> Leaves = new();

    public static string CaFile => Path.Combine(Data.CertDir, "ca.pem");
    public static X509Certificate2 Authority => Ca.Value;

    /// <summary>Reuses stubs/.certs/ca.pem + ca.key.pem, or makes them (ca.pem is written last, so
    /// once it exists both files are complete).</summary>
    static X509Certificate2 LoadOrCreateCa()
    {
        Directory.CreateDirectory(Data.CertDir);
        string crt = CaFile, key = Path.Combine(Data.CertDir, "ca.key.pem");
        if (File.Exists(crt) && File.Exists(key)) return X509Certificate2.CreateFromPemFile(crt, key);
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=THRONE Web Stand-in CA, O=THRONE stubs", k, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        using var ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddYears(10));
        WriteAtomic(key, k.ExportPkcs8PrivateKeyPem(), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        WriteAtomic(crt, ca.ExportCertificatePem() + "\n", null);
        return X509Certificate2.CreateFromPemFile(crt, key);
    }

    static void WriteAtomic(string path, string text, UnixFileMode? mode)
    {
        string tmp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(tmp, text);
        if (mode is { } m && !OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, m);
        File.Move(tmp, path, true);
    }

    /// <summary>The server certificate for a host (SAN = host), made once per run.</summary>
    public static SslStreamCertificateContext For(string host) =>
        Leaves.GetOrAdd(host.ToLowerInvariant(), h => new Lazy<SslStreamCertificateContext>(() => MakeLeaf(h))).Value;

    static SslStreamCertificateContext MakeLeaf(string host)
    {
        var ca = Ca.Value;
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + host, k, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(host, out var ip)) san.AddIpAddress(ip); else san.AddDnsName(host);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        var from = DateTimeOffset.UtcNow.AddDays(-1);
        var to = DateTimeOffset.UtcNow.AddDays(365);
        using var pub = req.Create(ca, from < ca.NotBefore ? ca.NotBefore : from, to > ca.NotAfter ? ca.NotAfter : to, serial);
        using var withKey = pub.CopyWithPrivateKey(k);
        // Round trip through PKCS#12 so SslStream gets a private key it can use on every platform.
        var leaf = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
        return SslStreamCertificateContext.Create(leaf, null, offline: true);
    }
}
