/*
 * Builds the nginx configuration from the web, OCPP and Modbus settings by filling string
 * templates. It writes the result to config/nginx/nginx.conf and restarts nginx only when the text
 * has changed. The http block holds one or two server blocks for the web UI and OCPP, and the
 * stream block holds optional TCP proxies for two Modbus servers. Format templates write literal
 * nginx braces as {{ }}. The location snippets use single braces because they are only ever passed
 * as format arguments.
 */
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Zenvibex.Charging.ChargePoint.Platform
{
    public static class NginxConf
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private const string Template = @"events {{}}

http {{
  include                   /etc/nginx/mime.types;
  default_type              application/octet-stream;

  sendfile                  on;
  tcp_nopush                on;
  log_not_found             off;
  access_log                off;
  charset                   utf-8;
  client_max_body_size      128M;
  ssl_protocols             TLSv1.2 TLSv1.3;

  error_page                403             /error/403.html;
  error_page                404             /error/404.html;
  error_page                405             /error/405.html;
  error_page                500 502 503 504 /error/50x.html;
{0}
}}
";

        private const string StreamTemplate = @"
stream {{
  map_hash_bucket_size 4000;
{0}{1}
}}
";

        /// <summary>
        /// This is a plain TCP proxy: {0} is the public listen port on IPv4 and IPv6, and {1} is
        /// the local port traffic is forwarded to.
        /// </summary>
        private const string ModbusNonSecureTemplate = @"
  server {{
    listen                  {0};
    listen                  [::]:{0};
    proxy_pass              localhost:{1};
  }}";

        /// <summary>
        /// This is a TLS proxy with mandatory client certificates. The map sets the variable named
        /// by {0} from the client fingerprint: a fingerprint listed in {2} selects its port, and
        /// any other gets the default {1}. For example, with {0}=opPort, {1}=65533 and {2}="    ABC
        /// 37933;", a client with fingerprint ABC reaches 37933 and every other client reaches
        /// 65533.
        /// </summary>
        private const string ModbusSecureTemplate = @"
  map $ssl_client_fingerprint ${0} {{
    default {1};
{2}
  }}
  server {{
    listen                  {3} ssl;
    listen                  [::]:{3} ssl;
    ssl_certificate         device.crt;
    ssl_certificate_key     device.key;
    ssl_client_certificate  modbus-ca.crt;
    ssl_verify_client       on;
    ssl_verify_depth        2;
    ssl_protocols           TLSv1.2 TLSv1.3;
    proxy_pass              127.0.0.1:${0};
  }}";

        private const string HttpTemplate = @"
  server {{
    listen                  {0};
    listen                  [::]:{0};
{1}
  }}";

        private const string SslTemplate = @"
  server {{
    listen                  {0} ssl http2;
    listen                  [::]:{0} ssl http2;

    ssl_certificate         device.crt;
    ssl_certificate_key     device.key;
{1}
  }}";

        /// <summary>
        /// Same as SslTemplate plus verification of client certificates against client-ca.crt. It
        /// is used only for a separate OCPP server with RequireClientCertificate set.
        /// </summary>
        private const string SslVerifyClientTemplate = @"
  server {{
    listen                  {0} ssl http2;
    listen                  [::]:{0} ssl http2;

    ssl_certificate         device.crt;
    ssl_certificate_key	    device.key;
    ssl_client_certificate  client-ca.crt;
    ssl_verify_client       on;
{1}
  }}";

        private const string WebLocation = @"
    root                    /app/share/http;
    index                   index.html;

    location /rescue/ {
      proxy_http_version    1.1;
      proxy_pass            http://localhost:37930;
    }
    location /api/ {
      rewrite               ^/api/dashboardConsumption/startTime/(.*)/endTime/(.*)$ /api/dashboardConsumption?startTime=$1&endTime=$2 last;
      proxy_http_version    1.1;
      proxy_pass            http://localhost:37935;
    }";

        private const string OcppLocation = @"
    location /OCPP1.6/ {
      proxy_http_version    1.1;
      proxy_pass            http://localhost:37935;
    }";

        public static void ApplySettings(WebSettings web, ChargerServerSettings ocpp, IPrivilegeHelper privilegeHelper)
        {
            // Integer division rejects the whole range 37930–37939, e.g. 37935 / 10 == 3793. That
            // range holds every backend port this configuration proxies to. Such a port is
            // replaced by 443 or 80, depending on UseSsl.
            if (web.Port / 10 == 3793)
            {
                _log.Warn("Trying to set port {0} for web UI", web.Port);
                web.Port = web.UseSsl ? 443 : 80;
            }
            if (ocpp.Port / 10 == 3793)
            {
                _log.Warn("Trying to set port {0} for OCPP server", ocpp.Port);
                ocpp.Port = ocpp.UseSsl ? 443 : 80;
            }

            string httpServers;
            // With equal ports, both locations share one server block whose SSL choice comes from
            // web.UseSsl. On this path the OCPP UseSsl and RequireClientCertificate settings have
            // no effect.
            if (web.Port == ocpp.Port)
            {
                var serverContent = string.Format(web.UseSsl ? SslTemplate : HttpTemplate, ocpp.Port, WebLocation + OcppLocation);
                httpServers = string.Format(Template, serverContent);
            }
            else
            {
                var webTemplate = web.UseSsl ? SslTemplate : HttpTemplate;
                string ocppTemplate;
                if (ocpp.UseSsl)
                {
                    ocppTemplate = ocpp.RequireClientCertificate ? SslVerifyClientTemplate : SslTemplate;
                }
                else
                {
                    ocppTemplate = HttpTemplate;
                }
                var webConf = string.Format(webTemplate, web.Port, WebLocation);
                var ocppConf = string.Format(ocppTemplate, ocpp.Port, OcppLocation);
                httpServers = string.Format(Template, webConf + ocppConf);
            }

            var smartHomeSettings = ChargePointSettingsProvider.Settings.SmartHome;
            var modbusOpSettings = smartHomeSettings.ModbusOp;
            var modbusTcpOpServer = "";
            if (modbusOpSettings.Enabled)
            {
                if (modbusOpSettings.UseSsl)
                {
                    var certConfig = "";
                    if (!string.IsNullOrEmpty(modbusOpSettings.CertThumbprint))
                    {
                        certConfig = "    " + modbusOpSettings.CertThumbprint + " 37933;";
                    }
                    // The TLS listener is on 802, and the map sends the configured thumbprint to
                    // 37933 and everything else to 65533. With no thumbprint, the map has only its
                    // default.
                    modbusTcpOpServer = string.Format(ModbusSecureTemplate, "opPort", 65533, certConfig, 802);
                }
                else
                {
                    modbusTcpOpServer = string.Format(ModbusNonSecureTemplate, 502, 37933);
                }
            }
            var modbusPmSettings = smartHomeSettings.ModbusPM;
            var modbusTcpPmServer = "";
            if (modbusPmSettings.Enabled)
            {
                if (modbusPmSettings.UseSsl)
                {
                    var certConfig = "";
                    if (!string.IsNullOrEmpty(modbusPmSettings.CertThumbprint))
                    {
                        certConfig = "    " + modbusPmSettings.CertThumbprint + " 37934;";
                    }
                    // Same scheme as the Op server, but with its own variable name and ports, so
                    // the two map blocks in the shared stream block do not collide.
                    modbusTcpPmServer = string.Format(ModbusSecureTemplate, "pmPort", 65534, certConfig, 803);
                }
                else
                {
                    modbusTcpPmServer = string.Format(ModbusNonSecureTemplate, 503, 37934);
                }
            }

            // A secure Modbus server needs modbus-ca.crt. If that file cannot be loaded as a
            // certificate, it is overwritten with the client CA. A failure of that copy is not
            // caught.
            if ((modbusOpSettings.Enabled && modbusOpSettings.UseSsl) || (modbusPmSettings.Enabled && modbusPmSettings.UseSsl))
            {
                try
                {
                    new X509Certificate2("config/nginx/modbus-ca.crt", "");
                }
                catch 
                {
                    _log.Error("Certificate file config/nginx/modbus-ca.crt error, fallback to device root CA!");
                    File.Copy("config/nginx/client-ca.crt", "config/nginx/modbus-ca.crt", true);
                }
            }

            var conf = httpServers + string.Format(StreamTemplate, modbusTcpOpServer, modbusTcpPmServer);

            // A read failure leaves null, which never equals the generated text, so the file is
            // then written and nginx restarted.
            string confExisting = null;
            try
            {
                confExisting = File.ReadAllText("config/nginx/nginx.conf");
            }
            catch
            {
                // Ignored. Existing configuration should be overridden anyway.
            }

            // Returning on an unchanged configuration avoids restarting nginx on every call.
            if (confExisting == conf)
            {
                return;
            }

            var dir = Path.GetDirectoryName("config/nginx/nginx.conf");
            if (dir != null)
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText("config/nginx/nginx.conf", conf);
            privilegeHelper.Restart(SystemServiceEnum.Nginx);
        }
    }
}
