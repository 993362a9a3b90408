/*
 * Keeps a directory of root CA certificates, one PEM file per certificate named after its
 * thumbprint, plus a bundle file that joins them all. Add and Remove change the directory and then
 * rebuild the bundle from whatever .crt files are present. ListCertificates only reads the
 * directory. Files that cannot be parsed are logged and skipped, so they do not stop a listing or
 * a removal.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Zenvibex.Charging.ChargePoint.Platform
{
    public class CertificateStore
    {
        private const string RootCaCertsDir = "config/ssl/certs";
        private const string CertBundlePath = "config/ssl/cert.pem";

        private readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// This is a lazy iterator: the directory is scanned when enumeration starts, not when the
        /// method is called. A file that fails to parse is skipped, so fewer certificates can come
        /// back than there are .crt files.
        /// </summary>
        public IEnumerable<X509Certificate2> ListCertificates()
        {
            foreach (var certFilePath in Directory.GetFiles(RootCaCertsDir, "*.crt"))
            {
                X509Certificate2 cert;
                try
                {
                    cert = new X509Certificate2(certFilePath);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Cannot read certificate from {0}", certFilePath);
                    continue;
                }
                yield return cert;
            }
        }

        public bool Add(X509Certificate2 cert)
        {
            // Thumbprint is read inside the try because a null or malformed certificate throws
            // here. Any such exception becomes a false result.
            try
            {
                if (cert.Thumbprint == null)
                {
                    _log.Warn("Missing certificate thumbprint");
                    return false;
                }
            }
            catch
            {
                _log.Warn("Invalid root CA certificate format");
                return false;
            }
            // Naming the file by thumbprint means adding the same certificate again overwrites its
            // file instead of creating a duplicate. Write errors below are not caught.
            var filePath = Path.Combine(RootCaCertsDir, cert.Thumbprint + ".crt");
            // The DER bytes go out as one unwrapped base64 line between the PEM markers.
            var text = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(cert.RawData) + "\n-----END CERTIFICATE-----\n";
            File.WriteAllText(filePath, text, Encoding.ASCII);
            RebuildBundle();
            _log.Info("Added root CA: {0}", cert.SubjectName.Name);
            return true;
        }

        public bool Remove(string thumbprint)
        {
            foreach (var certFilePath in Directory.GetFiles(RootCaCertsDir, "*.crt"))
            {
                try
                {
                    using var crt = new X509Certificate2(certFilePath);
                    // String == is ordinal and case-sensitive, so the argument must match the
                    // casing X509Certificate2 produces. Only the first matching file is deleted.
                    if (crt.Thumbprint == thumbprint)
                    {
                        File.Delete(certFilePath);
                        RebuildBundle();
                        _log.Info("Removed root CA: {0}", crt.SubjectName.Name);
                        return true;
                    }
                    if (crt.Thumbprint == null)
                    {
                        _log.Warn("No thumbprint for certificate {0}", certFilePath);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Cannot read certificate from {0}", certFilePath);
                }
            }
            return false;
        }

        private static void RebuildBundle()
        {
            var content = new StringBuilder();
            // Every .crt file is included, even ones Add did not write, in the order GetFiles
            // returns them.
            foreach (var file in Directory.GetFiles(RootCaCertsDir, "*.crt"))
            {
                var fileContent = File.ReadAllText(file);
                content.AppendLine(fileContent);
            }
            SafeFileStream.WriteAllText(CertBundlePath, content.ToString());
        }
    }
}
