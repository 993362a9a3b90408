/*
 * Builds a web view of a Wi-Fi network from two models. FromModel fills the scan data from a
 * WifiNetwork and derives a readable utf8ssid when the SSID is hex-encoded. FillFromModel adds the
 * link state and WAN addressing from a WifiStatus. The two methods set disjoint fields, so one
 * instance can be filled from both models in either order.
 */
using System;
using System.Globalization;
using System.Text;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Wifi;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class wifiStatus
    {
        public string ssid;
        public string utf8ssid;
        public string bssid;
        public int channel;
        public int strength;
        public WifiNetworkMode mode;

        public WifiAuthenticationType authenticationType;
        public WifiEncryptionType encryptionType;

        public bool isUp;
        public int quality;
        public TimeSpan uptime;

        public bool hasDhcp;
        public string address;
        public string mask;
        public string gateway;
        public string primaryDns;
        public string secondaryDns;
        public string mac;

        public static wifiStatus FromModel(WifiNetwork value)
        {
            return new wifiStatus
            {
                ssid = value.Ssid,
                utf8ssid = GetUtf8Ssid(value.Ssid),
                bssid = value.Bssid,
                channel = value.Channel,
                strength = value.Strength,
                mode = value.Mode,
                authenticationType = value.Authentication,
                encryptionType = value.Encryption
            };
        }

        /// <summary>
        /// A name that starts with 0x and has an even total length is read as hex bytes and decoded
        /// as UTF-8: "0x4142" gives the bytes 41 and 42, which become "AB". Any other name is
        /// returned unchanged. A null name throws inside the try, which the catch turns into a null
        /// return. If a hex pair fails to parse, the prefix has already been stripped, so the
        /// remainder is returned without 0x.
        /// </summary>
        private static string GetUtf8Ssid(string name)
        {
            try
            {
                if (!name.StartsWith("0x") || name.Length % 2 != 0)
                    return name;

                name = name.Substring(2);
                var bytes = new byte[name.Length / 2];

                for (int i = 0; i < bytes.Length; i++)
                {
                    var substring = name.Substring(i * 2, 2);
                    bytes[i] = byte.Parse(substring, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                }

                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return name;
            }
        }

        /// <summary>
        /// The address, mask, gateway and DNS values use ?. so a missing value becomes null instead
        /// of throwing; the MAC string is copied as it is.
        /// </summary>
        public void FillFromModel(WifiStatus value)
        {
            isUp = value.LinkIsUp;
            quality = value.LinkQuality;
            uptime = value.ReportedUptime;

            hasDhcp = value.WanHasDhcp;
            address = value.WanAddress?.ToString();
            mask = value.WanMask?.ToString();
            gateway = value.WanGateway?.ToString();

            primaryDns = value.WanPrimaryDns?.ToString();
            secondaryDns = value.WanSecondaryDns?.ToString();

            mac = value.WanMac;
        }
    }
}
