/*
 * Web API handlers that read and change the charge point's configuration. Most follow one pattern:
 * take the cached ChargePointSettings, change a part, call ChargePointSettingsProvider.Save and
 * answer with success or an error coded 1001 to 1010. PostOperations differs: it checks every
 * change against a copy read from disk and applies them to the cached settings only when all have
 * passed, so a refused value changes neither. Certificates, the private key and the vendor logo
 * are plain files at paths from Const. Time and time servers are also passed on to the system,
 * through the privilege helper and the network driver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.WebApi.BE;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    /// <summary>
    /// The charge point's settings, their backup and restore, certificates, GUI flavours, vendor
    /// logo and time.
    /// </summary>
    internal class Configuration : RequestHandler
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly DriverCollection _drivers;
        private readonly IPrivilegeHelper _privilegeHelper;

        public Configuration(DriverCollection drivers, IPrivilegeHelper privilegeHelper)
        {
            _drivers = drivers;
            _privilegeHelper = privilegeHelper;
        }

        /// <summary>
        /// Every setting as path and value; the operators are listed by webOperator, not here.
        /// </summary>
        public HttpResponse GetOperations(HttpRequest request, Query query)
        {
            var settings = ChargePointSettingsProvider.Settings;
            var list = new List<ConfigurationSetting>();
            SettingsLister.GetPropertyValues(list, settings, "");
            // Operator entries are dropped by their path prefix, e.g. "Operators[0]." and
            // everything below it.
            list.RemoveAll(s => s.Key.StartsWith(nameof(ChargePointSettings.Operators) + "["));
            return BuildGetResponse(list);
        }

        /// <summary>
        /// Each query value (other than auth) is a setting path and its new value; the first that
        /// is refused stops the request before anything is saved.
        /// </summary>
        public HttpResponse PostOperations(HttpRequest request, Query query)
        {
            // A fresh copy from disk, not the cache, so values checked here never reach the
            // settings in use if a later value is refused.
            var settings = ChargePointSettingsProvider.ReadSettings();
            var updater = new SettingsUpdater(settings);
            var restartRequired = false;
            // auth carries the session id and is not a setting path.
            foreach (var pair in query.Where(p => p.Key != "auth"))
            {
                switch (updater.Update(pair.Key, pair.Value))
                {
                    case SettingsUpdaterResult.NoChange:
                    case SettingsUpdaterResult.Success:
                        break;
                    // One restart-requiring change sets the flag for the whole request; the
                    // remaining values are still checked.
                    case SettingsUpdaterResult.RestartRequired:
                        restartRequired = true;
                        break;
                    case SettingsUpdaterResult.Readonly:
                        return BuildErrorResponse(1002, "Setting {0} is read-only", pair.Key);
                    case SettingsUpdaterResult.NotFound:
                        return BuildErrorResponse(1003, "Unknown setting {0}", pair.Key);
                    default:
                        // LastError describes a value refused by its check; a value that does not
                        // parse leaves it unset.
                        return updater.LastError == null
                            ? BuildErrorResponse(1001, "Invalid value for {0}", pair.Key)
                            : BuildErrorResponse(1001, "Invalid value for " + pair.Key, updater.LastError);
                }
            }
            // All passed: applied again to the settings in use, which the connectors reload from.
            settings = ChargePointSettingsProvider.Settings;
            // The live pass gets the internal event queue, which the checking pass does not; its
            // results are ignored because every value has already passed.
            var liveUpdater = new ChargePointSettingsUpdater(settings, InternalEventQueueAccessProvider.Get());
            foreach (var pair in query.Where(p => p.Key != "auth"))
            {
                liveUpdater.Update(pair.Key, pair.Value);
            }
            // Saved once after all values are applied, so the file and the cache hold the same
            // result.
            ChargePointSettingsProvider.Save(settings);
            return BuildSuccessResponse(0, "restartRequired", restartRequired);
        }

        public HttpResponse GetBackup(HttpRequest request, Query query)
        {
            // No body is built here; the response carries a writer for the zip content.
            return new HttpResponse
            {
                Status = HttpStatus.Ok,
                Mime = "application/zip",
                FileName = "settings.zip",
                Writer = new SettingsResponseWriter()
            };
        }

        public HttpResponse PostRestore(HttpRequest request, Query query)
        {
            try
            {
                // Any exception from reading or replacing becomes error 1004 with its message.
                new SettingsRequestHandler().DownloadAndReplace(request);
            }
            catch (Exception e)
            {
                return BuildErrorResponse(1004, "Restore failed: {0}", e.Message);
            }
            return BuildSuccessResponse(0);
        }

        /// <summary>
        /// The key goes through SaveUpload, which copies the body byte for byte; the certificate
        /// endpoints below go through SaveCertificate, which parses the PEM first.
        /// </summary>
        public HttpResponse PostDevicePrivateKey(HttpRequest request, Query query) => SaveUpload(request, Const.SslDeviceKeyPath);

        public HttpResponse PostDeviceCertificate(HttpRequest request, Query query) => SaveCertificate(request, Const.SslDeviceCertPath);

        public HttpResponse PostClientCA(HttpRequest request, Query query) => SaveCertificate(request, Const.SslClientCaPath);

        public HttpResponse PostModbusClientCA(HttpRequest request, Query query) => SaveCertificate(request, Const.ModbusClientCaPath);

        /// <summary>
        /// The root CAs the charge point trusts, one file each in the CA directory; the id is the
        /// file name without extension.
        /// </summary>
        public HttpResponse ListRootCAs(HttpRequest request, Query query)
        {
            // A missing directory means no CAs and is answered with an empty list.
            if (!Directory.Exists(Const.SslRootCaDir))
            {
                return BuildGetResponse(new certificate[0]);
            }
            // Every .pem file is parsed; one that does not parse makes CreateFromPem throw out of
            // this handler.
            return BuildGetResponse(Directory.GetFiles(Const.SslRootCaDir, "*.pem").Select(f => ToCertificate(X509Certificate2.CreateFromPem(File.ReadAllText(f)))).ToArray());
        }

        public HttpResponse PostRootCA(HttpRequest request, Query query)
        {
            X509Certificate2 cert;
            try
            {
                // The certificate is parsed first and then re-exported, so text outside the
                // certificate block is not stored.
                cert = X509Certificate2.CreateFromPem(request.ReadContentAsString());
            }
            catch (Exception e)
            {
                return BuildErrorResponse(1005, "Invalid certificate: {0}", e.Message);
            }
            Directory.CreateDirectory(Const.SslRootCaDir);
            // The file is named by thumbprint, so posting the same certificate twice overwrites a
            // single file.
            File.WriteAllText(Path.Combine(Const.SslRootCaDir, cert.Thumbprint + ".pem"), cert.ExportCertificatePem());
            return BuildSuccessResponse(0, "certificate", ToCertificate(cert));
        }

        public HttpResponse DeleteRootCA(HttpRequest request, Query query)
        {
            // Path.GetFileName keeps only the last part of the id, so the file looked up lies
            // directly in the CA directory; an id "x/ABC" looks for ABC.pem.
            var path = IdOf(query) == null ? null : Path.Combine(Const.SslRootCaDir, Path.GetFileName(IdOf(query)) + ".pem");
            if (path == null || !File.Exists(path))
            {
                return BuildErrorResponse(1006, "Nonexistent ID");
            }
            File.Delete(path);
            return BuildSuccessResponse(0);
        }

        public HttpResponse PostFrequencyLimit(HttpRequest request, Query query)
        {
            var settings = ChargePointSettingsProvider.Settings;
            var limit = query.FillObject(new frequencyLimit()).ToModel();
            var frequencyControl = settings.PowerManagement.FrequencyControl;
            // Any limit with the same frequency is replaced and the array stays sorted by
            // frequency: limits at 49.5 and 50.5 plus a new 49.5 leave two entries, the new 49.5
            // first.
            frequencyControl.Limits = frequencyControl.Limits.Where(l => l.LimitFrequency != limit.LimitFrequency).Append(limit).OrderBy(l => l.LimitFrequency).ToArray();
            ChargePointSettingsProvider.Save(settings);
            return BuildSuccessResponse(0);
        }

        /// <summary>
        /// Removes the limit whose frequency is given as limitFrequency.
        /// </summary>
        public HttpResponse DeleteFrequencyLimit(HttpRequest request, Query query)
        {
            var settings = ChargePointSettingsProvider.Settings;
            // Only the frequency of the posted limit is used to find the entry.
            var frequency = query.FillObject(new frequencyLimit()).limitFrequency;
            var frequencyControl = settings.PowerManagement.FrequencyControl;
            if (!frequencyControl.Limits.Any(l => l.LimitFrequency == frequency))
            {
                return BuildErrorResponse(1007, "Nonexistent limit");
            }
            frequencyControl.Limits = frequencyControl.Limits.Where(l => l.LimitFrequency != frequency).ToArray();
            ChargePointSettingsProvider.Save(settings);
            return BuildSuccessResponse(0);
        }

        /// <summary>
        /// The body is the pricing as JSON.
        /// </summary>
        public HttpResponse PostPricing(HttpRequest request, Query query)
        {
            var settings = ChargePointSettingsProvider.Settings;
            // The whole pricing object is replaced; nothing from the old pricing is merged in.
            settings.Payment.Pricing = JsonHelper.Deserialize<PricingSettings>(request.ReadContentAsString());
            ChargePointSettingsProvider.Save(settings);
            return BuildSuccessResponse(0);
        }

        public HttpResponse ListGuiFlavours(HttpRequest request, Query query)
        {
            // Distinct drops repeated values, so enum members that share a number are listed once,
            // under the name ToString picks.
            return BuildGetResponse(Enum.GetValues(typeof(GuiFlavour)).Cast<GuiFlavour>().Distinct().Select(f => f.ToString()).ToArray());
        }

        public HttpResponse GetVendorLogo(HttpRequest request, Query query)
        {
            if (!File.Exists(Const.VendorLogoPath))
            {
                // A missing logo is a bare 404 with no error body.
                return BuildResponse(HttpStatus.NotFound);
            }
            return new HttpResponse { Status = HttpStatus.Ok, Mime = "image/png", Content = File.ReadAllBytes(Const.VendorLogoPath) };
        }

        public HttpResponse PostVendorLogo(HttpRequest request, Query query) => SaveUpload(request, Const.VendorLogoPath);

        public HttpResponse DeleteVendorLogo(HttpRequest request, Query query)
        {
            // File.Delete does not throw for a missing file in an existing directory, so deleting
            // an absent logo still answers success.
            File.Delete(Const.VendorLogoPath);
            return BuildSuccessResponse(0);
        }

        public HttpResponse GetTime(HttpRequest request, Query query)
        {
            var settings = ChargePointSettingsProvider.Settings;
            return BuildGetResponse(new { utcTime = DateTime.UtcNow, timeZoneRegion = settings.Time.TimeZoneRegion });
        }

        /// <summary>
        /// Sets the system clock from "time" and the time zone from "timeZoneRegion", each when
        /// given.
        /// </summary>
        public HttpResponse PostTime(HttpRequest request, Query query)
        {
            var time = query.AsDateTime("time");
            if (time.HasValue)
            {
                // A value whose Kind is Unspecified is treated as local time by ToUniversalTime
                // before the clock is set in UTC.
                _privilegeHelper.SetSystemTime(time.Value.ToUniversalTime());
            }
            var region = query["timeZoneRegion"];
            // Time and zone are independent: either, both or neither may be given, and neither
            // still answers success.
            if (region.HasValue)
            {
                var settings = ChargePointSettingsProvider.Settings;
                settings.Time.TimeZoneRegion = region.Value;
                ChargePointSettingsProvider.Save(settings);
            }
            return BuildSuccessResponse(0);
        }

        public HttpResponse GetTimeServers(HttpRequest request, Query query)
        {
            return BuildGetResponse(ChargePointSettingsProvider.Settings.Network.Timeservers);
        }

        /// <summary>
        /// "timeServers" is a comma-separated list; the network is told at once.
        /// </summary>
        public HttpResponse PostTimeServers(HttpRequest request, Query query)
        {
            var servers = query["timeServers"];
            if (!servers.HasValue)
            {
                return BuildErrorResponse(1008, "Missing timeServers");
            }
            var settings = ChargePointSettingsProvider.Settings;
            // Empty entries and spaces are dropped: " a, ,b " gives ["a", "b"].
            settings.Network.Timeservers = (servers.Value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            ChargePointSettingsProvider.Save(settings);
            // The settings are saved before the network is told; Wait blocks until it has
            // finished, and an error there is thrown after the save.
            _drivers.Network.SetTimeServers(settings.Network.Timeservers).Wait();
            return BuildSuccessResponse(0);
        }

        public HttpResponse GetTimeZoneRules(HttpRequest request, Query query)
        {
            // Lists the ids of the time zones the host system knows.
            return BuildGetResponse(TimeZoneInfo.GetSystemTimeZones().Select(z => z.Id).ToArray());
        }

        /// <summary>
        /// Gives the MID meter of EVSE "evseId" (1 when not given) its address on the bus.
        /// </summary>
        public HttpResponse SetMidCounterAddress(HttpRequest request, Query query)
        {
            var evseId = query.AsInt("evseId");
            var id = evseId.HasValue ? evseId.Value : 1;
            // EnergyMeter is keyed by EVSE id; an unknown id answers 1009.
            if (!_drivers.EnergyMeter.TryGetValue(id, out var meter))
            {
                return BuildErrorResponse(1009, "Nonexistent EVSE");
            }
            // The EVSE id is also the address given to the meter: EVSE 2's meter gets address 2.
            return meter.SetMeterAddress(id) ? BuildSuccessResponse(0) : BuildErrorResponse(1010, "Setting the meter address failed");
        }

        private HttpResponse SaveCertificate(HttpRequest request, string path)
        {
            var pem = request.ReadContentAsString();
            try
            {
                // Parsed only as a check; the original text is what gets written.
                X509Certificate2.CreateFromPem(pem);
            }
            catch (Exception e)
            {
                return BuildErrorResponse(1005, "Invalid certificate: {0}", e.Message);
            }
            // The target directory is created when missing, so the first upload does not fail on
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, pem);
            return BuildSuccessResponse(0);
        }

        private HttpResponse SaveUpload(HttpRequest request, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // File.Create truncates an existing file, so an upload replaces the old content
            // completely.
            using (var file = File.Create(path))
            {
                request.ContentStream.CopyTo(file);
            }
            return BuildSuccessResponse(0);
        }

        /// <summary>
        /// Maps the fields the API shows; the thumbprint matches the file name PostRootCA stores
        /// under.
        /// </summary>
        private static certificate ToCertificate(X509Certificate2 cert)
        {
            return new certificate
            {
                subject = cert.Subject,
                issuer = cert.Issuer,
                notBefore = cert.NotBefore,
                notAfter = cert.NotAfter,
                serial = cert.SerialNumber,
                thumbprint = cert.Thumbprint
            };
        }
    }
}
