/*
 * Tests the nginx configuration writer and the root CA certificate store, each inside a TempCwd so
 * the relative config paths they write land in a throwaway directory. The nginx test applies the
 * same settings twice, then checks the written file, the moved web port and the restarts the
 * recording helper saw. The store test adds, lists and removes a self-signed CA and checks the
 * bundle file after each step.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using Zenvibex.Charging.ChargePoint.Platform;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;

namespace Drivers.Tests
{
    /// <summary>
    /// Both tests change the process-wide current directory, so they sit in the non-parallel "cwd"
    /// collection.
    /// </summary>
    [Collection("cwd")]
    public class PlatformTests
    {
        [Fact]
        public void NginxConfMovesReservedPortsAndRestartsOnlyOnChange()
        {
            using var cwd = new TempCwd();
            // Process-wide settings must be in place before ApplySettings runs.
            TestSettings.Create();
            var helper = new RecordingPrivilegeHelper();
            var web = new WebSettings { Port = 37935, UseSsl = false };
            var ocpp = new ChargerServerSettings { Port = 8443, UseSsl = true, RequireClientCertificate = true };

            // Port 37935 is moved to 80 and written back into web.Port.
            NginxConf.ApplySettings(web, ocpp, helper);
            // A second call with identical settings must not restart Nginx again.
            NginxConf.ApplySettings(web, ocpp, helper);

            var conf = File.ReadAllText("config/nginx/nginx.conf");
            Assert.Equal(80, web.Port);
            Assert.Contains("listen                  80;", conf);
            Assert.Contains("listen                  8443 ssl http2;", conf);
            Assert.Contains("ssl_verify_client       on;", conf);
            Assert.Contains("location /OCPP1.6/", conf);
            Assert.Equal(new[] { "restart Nginx" }, helper.Calls);
        }

        [Fact]
        public void CertificateStoreAddsListsAndRemovesRootCas()
        {
            using var cwd = new TempCwd();
            // The store writes under config/ssl, whose certs directory is created first.
            Directory.CreateDirectory("config/ssl/certs");
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Test Root", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = request.CreateSelfSigned(System.DateTimeOffset.Now, System.DateTimeOffset.Now.AddDays(1));
            var store = new CertificateStore();

            Assert.True(store.Add(cert));
            Assert.Equal(cert.Thumbprint, Assert.Single(store.ListCertificates()).Thumbprint);
            Assert.Contains("-----BEGIN CERTIFICATE-----", File.ReadAllText("config/ssl/cert.pem"));

            // An unknown thumbprint is refused with false.
            Assert.False(store.Remove("00"));
            Assert.True(store.Remove(cert.Thumbprint));
            Assert.Empty(store.ListCertificates());
            // Once the last CA is removed, cert.pem stays as an empty file.
            Assert.Equal("", File.ReadAllText("config/ssl/cert.pem"));
        }
    }
}
