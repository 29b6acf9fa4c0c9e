using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Supplies the certificate for the server's HTTPS endpoint. A brand-new installation
/// therefore serves an encrypted session without anyone having to run openssl, certutil
/// or a PowerShell cmdlet first.
///
/// The certificate is self-signed. It is generated on first start, or whenever the
/// existing file fails to load, and is saved in the given folder. Browsers will warn until
/// a real certificate replaces it, but the connection is encrypted from the first packet.
///
/// To use a genuine certificate, put a .pfx at the path and restart. A file that loads is
/// used as it is.
/// </summary>
public static class HttpsBootstrap
{
    private const string CertFileName = "sshm-server.pfx";

    public static X509Certificate2 EnsureCertificate(string folder, ILogger logger)
    {
        // Creates the folder if it is absent and does nothing if it exists, so the first start
        // needs no setup step.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, CertFileName);

        if (File.Exists(path))
        {
            try
            {
                // The file is written without a password, so it is read back without one. A
                // replacement .pfx that needs a password fails here; it is copied aside and then
                // replaced by a new self-signed one.
                return X509CertificateLoader.LoadPkcs12FromFile(path, password: null, X509KeyStorageFlags.DefaultKeySet);
            }
            catch (Exception ex)
            {
                // A half-written file would otherwise take the whole server down on the
                // next start. Regenerate rather than refusing to come up.
                logger.LogWarning(ex, "Existing cert file at {Path} failed to load — regenerating.", path);
                var backup = path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".bak";
                File.Copy(path, backup, overwrite: true);
                logger.LogWarning("Unloadable cert file kept as {Backup}.", backup);
            }
        }

        var certificate = GenerateSelfSigned();
        var pfxBytes = certificate.Export(X509ContentType.Pfx);
        // Overwrites any file that failed to load. That file has already been copied aside
        // before this point.
        File.WriteAllBytes(path, pfxBytes);

        logger.LogWarning("=================================================================");
        logger.LogWarning(" HTTPS: generated SELF-SIGNED certificate at:");
        logger.LogWarning("   {Path}", path);
        logger.LogWarning(" Subject: {Subject}  Valid until: {Expires:yyyy-MM-dd}", certificate.Subject, certificate.NotAfter);
        logger.LogWarning(" Browsers will WARN — replace with a CA-issued cert for");
        logger.LogWarning(" production. Delete the file and restart to regenerate.");
        logger.LogWarning("=================================================================");

        // Returns a copy loaded from the exported bytes rather than the generated instance, so the
        // caller gets the same form of certificate that a later start reads from disk.
        return X509CertificateLoader.LoadPkcs12(pfxBytes, password: null, X509KeyStorageFlags.DefaultKeySet);
    }

    /// <summary>
    /// RSA-2048, SHA-256 self-signed certificate that carries the server identity as a SAN.
    /// Its key usages are KeyEncipherment and DigitalSignature, and its extended key usage
    /// is ServerAuth. It has no ClientAuth.
    /// </summary>
    private static X509Certificate2 GenerateSelfSigned()
    {
        using RSA rsa = RSA.Create(2048);

        var machine = Environment.MachineName;
        var subject = new X500DistinguishedName($"CN={machine}, O=SQL Server Health Monitor");

        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var sanBuilder = new SubjectAlternativeNameBuilder();
        // Names the SAN covers: both host names and both loopback addresses. A browser reaching
        // the server by any other name or IP gets a name mismatch on top of the self-signed
        // warning.
        sanBuilder.AddDnsName("localhost");
        sanBuilder.AddDnsName(machine);
        sanBuilder.AddIpAddress(IPAddress.Loopback);
        sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(sanBuilder.Build());

        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, critical: true));

        request.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, // id-kp-serverAuth
                critical: false));

        // CA:FALSE. The certificate is a leaf, not an authority, so there is no reason for it
        // to be able to issue other certificates.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));

        // Backdated one day so a client whose clock runs slightly behind does not reject it as not
        // yet valid. Two years later the same file still loads, so only deleting it gives a fresh
        // one.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
    }
}
