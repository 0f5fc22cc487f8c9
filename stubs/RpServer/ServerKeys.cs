// Stand-in for the RP server: its TLS certificate, its release signing key and its update releases.
// Both keys are made once and kept in the state folder; the TLS certificate (public part) is written
// as PEM beside them and added to the current user's root store, which is where the engine's own
// HTTPS chain check finds it.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Lanmedor.Api.Wire;
using Lanmedor.Contracts.Update;
using Lanmedor.Update.Trust;

namespace RpServer;

/// <summary>The stand-in's certificates and the releases it serves.</summary>
public sealed class ServerKeys
{
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    private readonly RpServerSettings _settings;

    public ServerKeys(RpServerSettings settings)
    {
        _settings = settings;
        Directory.CreateDirectory(settings.State);
        Tls = LoadOrCreate(Path.Combine(settings.State, "tls-localhost.pfx"), CreateTlsCertificate);
        ReleaseKey = LoadOrCreate(Path.Combine(settings.State, "release-key.pfx"), CreateReleaseKey);
        File.WriteAllText(settings.CertificatePath, Tls.ExportCertificatePem() + "\n");
        if (settings.Trust)
        {
            TrustForCurrentUser(Tls);
        }
    }

    /// <summary>The TLS server certificate (localhost and 127.0.0.1), with its key.</summary>
    public X509Certificate2 Tls { get; }

    /// <summary>The ECDSA P-256 release key the update manifest is signed with.</summary>
    public X509Certificate2 ReleaseKey { get; }

    /// <summary>The release key's pin: lowercase hex SHA-256 of its DER SubjectPublicKeyInfo.</summary>
    public string ReleaseKeyPin => ReleaseKeyManifestVerifier.PinOf(ReleaseKey);

    /// <summary>The newest package of <paramref name="channel"/>, or null when the channel has none.</summary>
    public (RpProductVersion Version, string Path)? Release(string channel)
    {
        string folder = Path.Combine(_settings.Updates ?? string.Empty, channel);
        if (_settings.Updates is null || !Directory.Exists(folder))
        {
            return null;
        }

        return Directory.EnumerateFiles(folder, "*.msi")
            .Select(path => RpProductVersion.TryParse(Path.GetFileNameWithoutExtension(path), out var version)
                ? (Version: version, Path: path)
                : ((RpProductVersion Version, string Path)?)null)
            .Where(release => release is not null)
            .MaxBy(release => release!.Value.Version);
    }

    /// <summary>
    /// The manifest envelope of a release: the package's size and hash, and the signed inner
    /// manifest <c>{channel, version, minSupportedVersion, packageSha256, packageSize}</c> with a
    /// detached CMS signature by the release key.
    /// </summary>
    public UpdateManifestAnswer Manifest(string channel, RpProductVersion version, string path)
    {
        var file = new FileInfo(path);
        string sha256;
        using (var stream = file.OpenRead())
        {
            sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
        }

        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            channel,
            version = version.ToString(),
            minSupportedVersion = _settings.MinSupportedVersion,
            packageSha256 = sha256,
            packageSize = file.Length,
        });
        var cms = new SignedCms(new ContentInfo(manifest), detached: true);
        cms.ComputeSignature(new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, ReleaseKey)
        {
            DigestAlgorithm = new Oid(Sha256Oid),
            IncludeOption = X509IncludeOption.EndCertOnly,
            SignedAttributes = { new Pkcs9SigningTime() },
        });

        return new UpdateManifestAnswer
        {
            Channel = channel,
            Version = version.ToString(),
            PublishedAt = file.LastWriteTimeUtc,
            PackageSize = file.Length,
            PackageSha256 = sha256,
            MinSupportedVersion = _settings.MinSupportedVersion,
            Manifest = Convert.ToBase64String(manifest),
            Signature = Convert.ToBase64String(cms.Encode()),
            SignatureFormat = "cms_detached",
        };
    }

    /// <summary>The certificate kept at <paramref name="path"/>; made first when none is there yet.</summary>
    private static X509Certificate2 LoadOrCreate(string path, Func<X509Certificate2> create)
    {
        if (!File.Exists(path))
        {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var made = create())
            {
                File.WriteAllBytes(temporary, made.Export(X509ContentType.Pfx));
            }

            try
            {
                // A concurrent start may have written it first; then its copy is the one kept.
                File.Move(temporary, path, overwrite: false);
            }
            catch (IOException)
            {
                File.Delete(temporary);
            }
        }

        return X509CertificateLoader.LoadPkcs12FromFile(path, password: null, X509KeyStorageFlags.Exportable);
    }

    private static X509Certificate2 CreateTlsCertificate()
    {
        using var key = RSA.Create(2048);
        // A subject of its own: the chain check finds a trusted issuer by subject name, and the user's root store may
        // hold the certificates of other state folders (and of earlier runs, kept as tls.pfx, all named CN=localhost).
        // The host name is checked against the SAN.
        var request = new CertificateRequest($"CN=localhost, OU=Lanmedor RP stand-in {Guid.NewGuid():N}", key,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));
    }

    private static X509Certificate2 CreateReleaseKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Lanmedor RP stand-in release key", key, HashAlgorithmName.SHA256);
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));
    }

    private static void TrustForCurrentUser(X509Certificate2 certificate)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
        {
            using var publicPart = X509CertificateLoader.LoadCertificate(certificate.RawData);
            try
            {
                store.Add(publicPart);
            }
            catch (Exception ex) when (ex is IOException or CryptographicException
                && store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0)
            {
                // A concurrent start added it first.
            }
        }
    }
}
