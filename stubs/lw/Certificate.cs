// Replacement of the maker's self-signed certificate maker (lw.system.security.cryptography).
#nullable enable

using lw.log;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace lw.system.security.cryptography
{
    public static class Certificate
    {
        /// <summary>
        /// Makes a self-signed server certificate for the subject (default: this machine's name),
        /// valid for localhost and the machine's name, and saves it as a .pfx with the password.
        /// </summary>
        public static X509Certificate2 CreateSelfSigned(string pfxFile, string? subjectName, string? password)
        {
            Log.MethodParams(pfxFile, subjectName);
            subjectName ??= Environment.MachineName;
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest($"CN={subjectName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(subjectName);
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            names.AddIpAddress(IPAddress.IPv6Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            var pfx = certificate.Export(X509ContentType.Pfx, password);
            File.WriteAllBytes(pfxFile, pfx);
            return X509CertificateLoader.LoadPkcs12(pfx, password);
        }
    }
}
