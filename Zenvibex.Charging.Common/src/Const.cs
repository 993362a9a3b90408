/*
 * Central table of paths, port, schema versions and intervals. Paths under state, config, log and
 * app/share have no leading slash, while runtime, temp and staging paths are absolute. Composite
 * paths repeat their root text literally instead of combining the root constants, so changing a
 * root needs matching edits in every longer path. Members declared const are copied into
 * referencing assemblies at compile time, so a changed value only takes effect once those
 * assemblies are rebuilt; the static readonly ones are read at run time.
 */
using System;

using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common
{
    public static class Const
    {
        /// <summary>
        /// Minus one millisecond is the value timer and wait APIs treat as an infinite timeout.
        /// </summary>
        public static readonly TimeSpan InfiniteTimeSpan = TimeSpan.FromMilliseconds(-1);

        public static readonly string OneVersionToRuleThemAll = "4.0.4";

        public const string DataRoot = "app/share";
        public const string StateRoot = "state";
        public const string LogRoot = "log";
        public const string ConfigRoot = "config";

        public const string RuntimeRoot = "/run/app";
        public const string TempRoot = "/tmp";

        public const string PrivilegeHelper = "app/bin/inch-priv";

        public const string MeterValue = "state/zenvibex/meter";

        public const string NginxConf = "config/nginx/nginx.conf";
        public const string SslDeviceKeyPath = "config/nginx/device.key";
        public const string SslDeviceCertPath = "config/nginx/device.crt";
        public const string SslClientCaPath = "config/nginx/client-ca.crt";
        public const string ModbusClientCaPath = "config/nginx/modbus-ca.crt";
        public const string SslRootCaBundle = "config/ssl/cert.pem";
        public const string SslRootCaDir = "config/ssl/certs";

        public const int GuiPort = 37936;

        /// <summary>
        /// Plain integers; comparing stored data against them happens outside this class.
        /// </summary>
        public const int OperationsSettingsVersion = 9;
        public const int OperationsDatabaseVersion = 11;
        public const int PowerManagementSettingsVersion = 7;
        public const int PowerManagementDatabaseVersion = 2;
        public const int PowerManagementApiLevel = 2;

        /// <summary>
        /// Equals DataRoot plus "/zenvibex", written out in full.
        /// </summary>
        public const string DataDir = "app/share/zenvibex";

        public const string StateDir = "state/zenvibex";
        public const string LogsDir = "log/zenvibex";
        public const string ConfigDir = "config/zenvibex";

        public const string RuntimeDir = "/run/app/zenvibex";
        public const string TempDir = "/tmp/zenvibex";

        public const string ScreensDir = "app/share/zenvibex/screens";
        public const string CulturesStaticDir = "app/share/zenvibex/cultures";

        public const string OverallInstallStatusPath = "state/zenvibex/InstallStatus.json";
        public const string RebootCountPath = "state/zenvibex/RebootCount.txt";
        /// <summary>
        /// Unlike its neighbours this path has no slash after zenvibex, so the file lands in state
        /// and not in state/zenvibex.
        /// </summary>
        public const string DriverRestartCountPath = "state/zenvibexDriverRestartCount.txt";
        public const string CulturesStateDir = "state/zenvibex/Cultures";
        public const string ChargePointDbPath = "state/zenvibex/ChargePoint.db";
        public const string PowerManagementDbPath = "state/zenvibex/PowerManagement.db";
        public const string PersistentChargePointStatePath = "state/zenvibex/PersistentState.json";
        public const string PersistentPowerManagementStatePath = "state/zenvibex/PMPersistentState.json";
        public const string CommercialsPath = "state/zenvibex/Commercials.json";
        public const string OperatorsPath = "state/zenvibex/Operators.json";
        public const string TaskStorePath = "state/zenvibex/Tasks.json";
        public const string ChargingProfilesPath = "state/zenvibex/ChargingProfiles";
        public const string VendorLogoPath = "state/zenvibex/Vendor.png";

        /// <summary>
        /// Absolute and inside TempDir.
        /// </summary>
        public const string StagingFirmwareImage = "/tmp/zenvibex/update.itb";

        public const string FactoryConfigDir = "config/zenvibex/Factory";

        public const string EventThreadName = "EVT";

        /// <summary>
        /// HH gives a 24-hour clock, and the T and Z are literal letters, so the Z is only true
        /// when the formatted value is already in UTC.
        /// </summary>
        public const string ShortIsoTimeDate = "yyyyMMddTHHmmssZ";

        public const string LogArchivePassword = "<log-archive-password>";

        /// <summary>
        /// The 15-minute interval is three 5-minute intervals, so every boundary of the longer
        /// period is also a boundary of the shorter.
        /// </summary>
        public static readonly TimeSpan ConsumptionInterval = TimeSpan.FromMinutes(15);

        public static readonly TimeSpan PowerInterval = TimeSpan.FromMinutes(5);
    }
}
