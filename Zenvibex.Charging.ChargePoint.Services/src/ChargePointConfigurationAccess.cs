/*
 * Translates flat configuration keys from get and set requests into reads and writes of the charge
 * point's settings tree, or of the power-management master's settings. SetConfiguration and
 * GetConfiguration each try their routes in a fixed order. Keys starting with
 * BuildingPowerSupplyLimits. go to the master through CallMasterSync. Keys in the accessor table
 * built at construction use their own getter or setter lambdas. All other keys are renamed through
 * KeyTransform and resolved by path through a settings updater. Writes save through
 * ChargePointSettingsProvider, and the static key lists only shape the full listing returned when
 * no keys are requested.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.ChargePoint.DAL;
using Zenvibex.Charging.ChargePoint.Services.PowerManagement;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.Common.PowerManagement.Settings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvibex.Charging.ChargePoint.Services
{
    /// <summary>
    /// The only instance state is the accessor dictionary; every other table is static, so all
    /// instances behave alike.
    /// </summary>
    public class ChargePointConfigurationAccess : IChargePointConfigurationAccess
    {
        /// <summary>
        /// Names one property on one object inside the settings tree. GenericSetter can then hand
        /// SettingsUpdater.Update an owning object and a property name instead of a full key path.
        /// </summary>
        private readonly struct ConfigProp
        {
            public readonly object Node;
            public readonly string PropName;
            public ConfigProp(object node, string propName)
            {
                Node = node;
                PropName = propName;
            }
        }

        /// <summary>
        /// Shared logger; only the meter-value setter and the verbose-log branch write to it.
        /// </summary>
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Maps the key a caller uses to the settings path the updater understands, in that
        /// direction only. Lookups rename before resolving and put the caller's name back on the
        /// result. For example, a request for LocalAuthListEnabled reads
        /// Authorization.OcppLocalAuthListEnabled but is answered under LocalAuthListEnabled. The
        /// full listing reports every entry here under its external name.
        /// </summary>
        private static readonly Dictionary<string, string> KeyTransform = new Dictionary<string, string>
        {
            { "AuthorizationKey", "CentralSystem.Client.AuthorizationKey" },

            { "AllowOfflineTxForUnknownId", "Authorization.AllowOfflineTxForUnknownId" },
            { "AuthorizeRemoteTxRequests", "Authorization.AuthorizeRemoteTxRequests" },
            { "LocalAuthorizeOffline", "Authorization.LocalAuthorizeOffline" },
            { "LocalPreAuthorize", "Authorization.LocalPreAuthorize" },
            { "TransactionMessageAttempts", "CentralSystem.Client.NumRetries" },
            { "LocalAuthListEnabled", "Authorization.OcppLocalAuthListEnabled" },
            { "AuthorizationCacheEnabled", "Authorization.OcppAuthorizationCacheEnabled" },
            { "LocalAuthListMaxLength", "Authorization.OcppLocalAuthListMaxLength" },
            { "SendLocalListMaxLength", "Authorization.SendOcppLocalListMaxLength" },

            { "PowerManagement.MaxOutputCurrWhenClusterCommFails", "PowerManagement.MaxOutputCurrentWhenClusterCommFails" },

            { "Network.Lan.IP4.ObtainDnsServerAddressAuto", "Network.Lan.IP4.ObtainDnsServerAddressAutomatically" },

            { "Evses[0].Connectors[0].DifferentCurrForSinglePhase", "Evses[0].Connectors[0].UseDifferentLimitForSinglePhaseCharging" },
            { "Evses[0].Connectors[0].Locking.IsPlugLockEnabled", "Evses[0].Connectors[0].Locking.IsPlugLockingEnabled" },

            { "Payment.CreditCard.PreauthorizationAmountAC", "Payment.CreditCard.PreauthorizationAmountACCharging" },
            { "Payment.CreditCard.PreauthorizationAmountDC", "Payment.CreditCard.PreauthorizationAmountDCCharging" },
            { "Payment.CreditCard.PreauthorizationVoidTimeout", "Payment.CreditCard.PreauthorizationWithoutTransactionTimeout" },
        };

        /// <summary>
        /// Settings paths that are exposed under their own names. Only the full listing uses this
        /// list, since a request for one of these keys already reaches the updater unchanged. A
        /// path here that cannot be resolved is skipped in the listing.
        /// </summary>
        private static readonly List<string> UnmodifiedKeyList = new List<string>
        {
            "CentralSystem.Identity",
            "CentralSystem.Client.Servers[0].Protocol",
            "CentralSystem.Client.Servers[0].Url",
            "CentralSystem.Client.ConnectionTimeOut",
            "CentralSystem.Client.WebSocketPingInterval",
            "CentralSystem.Client.ObeyOcppNotificationRules",
            "CentralSystem.Client.ObeyOcppInfoFieldLength",
            "CentralSystem.ChargerServer.UseSsl",
            "CentralSystem.ChargerServer.ExternalIp",
            "CentralSystem.ChargerServer.ExternalPort",
            "CentralSystem.ChargerServer.SOAPDynamicIPInterface",
            
            "PowerManagement.PrimaryMaster.IsEnabled",
            "PowerManagement.PrimaryMaster.Address",

            "Network.Lan.IP4.DhcpEnabled",
            "Network.Lan.IP4.Address",
            "Network.Lan.IP4.Netmask",
            "Network.Lan.IP4.Gateway",
            "Network.Lan.IP4.PrimaryDns",
            "Network.Wifi.IsInstalled",
            "Network.Wifi.IsEnabled",
            "Network.Wifi.Ssid",
            "Network.Wifi.Password",
            "Network.Wifi.AuthenticationType",
            "Network.Wifi.EncryptionType",
            "Network.Gsm.IsInstalled",
            "Network.Gsm.IsEnabled",
            "Network.Gsm.Apn",
            "Network.Gsm.UserName",
            "Network.Gsm.Password",
            
            "Evses[0].EvseCode",
            "Evses[0].LeakageDevice",
            "Evses[0].GridConnection.ConnectedToASinglePhase",
            "Evses[0].GridConnection.EvseL1ConnectedToPhase",
            "Evses[0].GridConnection.EvseL2ConnectedToPhase",
            "Evses[0].GridConnection.EvseL3ConnectedToPhase",
            "Evses[0].Connectors[0].HardwareMaxCurrent",
            "Evses[0].Connectors[0].CustomMaxCurrent",
            "Evses[0].Connectors[0].CustomMaxCurrentSinglePhase",
            "Evses[0].Connectors[0].StartChargingTimeoutSeconds",
            "Evses[0].SWOvercurrentProtectionEnabled",

            "Authorization.Type",
            "Authorization.Identifications[Rfid].IsInstalled",
            "Authorization.Identifications[Rfid].IsEnabled",
            "Authorization.Identifications[Sms].IsEnabled",
            "Authorization.Identifications[Pin].IsEnabled",
            "Authorization.Identifications[MobileApp].IsEnabled",
            "Authorization.Identifications[BankCard].IsEnabled",
            "Authorization.PlugAndChargeIDTag",
            "Authorization.SwapRfidBytes",
            "Authorization.SupportContact",
            "Authorization.Login.SmsNumber",
            "Authorization.Login.AppDownloadUrl",
            "Authorization.Login.SupportPage",
            "Authorization.Login.SupportedApps",

            "Session.DefaultChargingMode",
            "Session.DefaultDepartureOffset",

            "Gui.Cultures",
            "Gui.ChargePointFriendlyCode",
            "Gui.SupportData.PhoneNumber",
            "Gui.SupportData.Url",

            "Payment.CreditCard.IsEnabled",
            "Payment.CreditCard.Terminal.IsInstalled",
            "Payment.CreditCard.PreauthorizationVAT",
            "Payment.CreditCard.InvoiceEndpoint",
            "Payment.CreditCard.MasterChargerCode",

            "Payment.Pricing.Url",
        };

        /// <summary>
        /// The same per-EVSE paths as the Evses[0] block above, for the second EVSE.
        /// GetAllConfigSettings adds them only when the charge point model equals one specific
        /// value.
        /// </summary>
        private static readonly List<string> UnmodifiedKeyListForConnector2 = new List<string>
        {
            "Evses[1].EvseCode",
            "Evses[1].LeakageDevice",
            "Evses[1].GridConnection.ConnectedToASinglePhase",
            "Evses[1].GridConnection.EvseL1ConnectedToPhase",
            "Evses[1].GridConnection.EvseL2ConnectedToPhase",
            "Evses[1].GridConnection.EvseL3ConnectedToPhase",
            "Evses[1].Connectors[0].HardwareMaxCurrent",
            "Evses[1].Connectors[0].CustomMaxCurrent",
            "Evses[1].Connectors[0].CustomMaxCurrentSinglePhase",
            "Evses[1].Connectors[0].StartChargingTimeoutSeconds",
            "Evses[1].SWOvercurrentProtectionEnabled",
        };

        /// <summary>
        /// Power-management keys accepted from callers, as tuples of external key, key on the
        /// master (null when it is the same) and a read-only flag. SetPMConfiguration rejects keys
        /// absent here or flagged read-only. GetAllPMConfigSettings drops any master setting
        /// matching neither name. For example, BuildingPowerSupplyLimits.OutCurrLGCommFailoverL1 is
        /// sent to the master as
        /// BuildingPowerSupplyLimits.MaxClusterCurrentWhenLoadGuardCommFailsL1 and listed back
        /// under the shorter name.
        /// </summary>
        private static List<(string, string, bool)> PMTransforms = new List<(string, string, bool)>()
        {
            ("BuildingPowerSupplyLimits.MaxBuildingCurrentL1", null, false),
            ("BuildingPowerSupplyLimits.MaxBuildingCurrentL2", null, false),
            ("BuildingPowerSupplyLimits.MaxBuildingCurrentL3", null, false),
            ("BuildingPowerSupplyLimits.MaxClusterCurrentL1", null, false),
            ("BuildingPowerSupplyLimits.MaxClusterCurrentL2", null, false),
            ("BuildingPowerSupplyLimits.MaxClusterCurrentL3", null, false),
            ("BuildingPowerSupplyLimits.OutCurrLGCommFailoverL1", "BuildingPowerSupplyLimits.MaxClusterCurrentWhenLoadGuardCommFailsL1", false),
            ("BuildingPowerSupplyLimits.OutCurrLGCommFailoverL2", "BuildingPowerSupplyLimits.MaxClusterCurrentWhenLoadGuardCommFailsL2", false),
            ("BuildingPowerSupplyLimits.OutCurrLGCommFailoverL3", "BuildingPowerSupplyLimits.MaxClusterCurrentWhenLoadGuardCommFailsL3", false),
            ("BuildingPowerSupplyLimits.IsEnabled", null, false),
            ("BuildingPowerSupplyLimits.LoadGuard.IsInstalled", null, true),
            ("BuildingPowerSupplyLimits.LoadGuardSerial", "BuildingPowerSupplyLimits.LoadGuard.LoadGuardSerial", true),
        };

        /// <summary>
        /// Accessor table keyed by exact, case-sensitive external key, since ToDictionary uses the
        /// default string comparer here.
        /// </summary>
        private readonly Dictionary<string, ConfigSettingAccessor> _configAccessors;
        public ChargePointConfigurationAccess()
        {
            // ToDictionary throws if two accessors share a Key, so each new entry needs a key not
            // already in the table.
            _configAccessors = CreateConfigurationAccessors().ToDictionary(a => a.Key);
        }

        /// <summary>
        /// Builds the keys that need custom handling: TimeSpan values shown as whole seconds,
        /// JSON-valued settings, computed values, fixed answers and actions on persistent state.
        /// Entries given only a Getter have no Setter to call. The Evses[1] entries are appended
        /// for every model except one; for that model the base array is returned as it is.
        /// </summary>
        private static IEnumerable<ConfigSettingAccessor> CreateConfigurationAccessors()
        {
            // Keys such as GetConfigurationMaxKeys, ResetRetries or SupportedFeatureProfiles
            // return fixed text that no setting backs. SupportedFeatureProfilesMaxLength matches
            // the six profiles listed. The two MeterValues...MaxLength keys report the current
            // number of configured measurands, not a separate cap, so three aligned measurands
            // give 3. NumberOfConnectors sums connectors over all EVSEs, so two EVSEs with one
            // connector each give 2.
            var list = new ConfigSettingAccessor[]
            {
                new ConfigSettingAccessor
                {
                    // Interval keys read a TimeSpan and cast TotalSeconds to int, dropping any
                    // fraction: 90.7 seconds is reported as 90. Their setters pass the raw string
                    // and the TimeSpan property's name to SettingsUpdater, so parsing and checks
                    // happen there. ConnectionTimeOut is wired to
                    // Authorization.AuthorizationTimeout; CentralSystem.Client.ConnectionTimeOut
                    // is listed separately under its own path.
                    Key = "ClockAlignedDataInterval",
                    Getter = () => GenericGetter<int>(s => (int)s.CentralSystem.Client.MeterValues.AlignedDataInterval.TotalSeconds),
                    Setter = valueString => GenericSetter(
                        valueString, s => new ConfigProp(s.CentralSystem.Client.MeterValues, "AlignedDataInterval"))
                },
                new ConfigSettingAccessor
                {
                    Key = "ConnectionTimeOut",
                    Getter = () => GenericGetter<int>(s => (int)s.Authorization.AuthorizationTimeout.TotalSeconds),
                    Setter = valueString => GenericSetter(
                        valueString, s => new ConfigProp(s.Authorization, "AuthorizationTimeout"))
                },
                new ConfigSettingAccessor
                {
                    Key = "MeterValueSampleInterval",
                    Getter = () => GenericGetter<int>(s => (int)s.CentralSystem.Client.MeterValues.SampledDataInterval.TotalSeconds),
                    Setter = valueString => GenericSetter(
                        valueString, s => new ConfigProp(s.CentralSystem.Client.MeterValues, "SampledDataInterval"))
                },
                new ConfigSettingAccessor
                {
                    Key = "MeterValuesAlignedData",
                    Getter = () => GenericGetter<string>(s => GetMeterValues(s.CentralSystem.Client.MeterValues.AlignedData)),
                    Setter = valueString => SetMeterValues(valueString, true),
                },
                new ConfigSettingAccessor
                {
                    Key = "CentralSystem.Client.MeterValues.AlignedData",
                    Getter = () => GenericGetter<string>(s => GetMeterValues(s.CentralSystem.Client.MeterValues.AlignedData)),
                    Setter = valueString => SetMeterValues(valueString, true),
                },
                new ConfigSettingAccessor
                {
                    Key = "MeterValuesSampledData",
                    Getter = () => GenericGetter<string>(s => GetMeterValues(s.CentralSystem.Client.MeterValues.SampledData)),
                    Setter = valueString => SetMeterValues(valueString, false),
                },
                new ConfigSettingAccessor
                {
                    Key = "CentralSystem.Client.MeterValues.SampledData",
                    Getter = () => GenericGetter<string>(s => GetMeterValues(s.CentralSystem.Client.MeterValues.SampledData)),
                    Setter = valueString => SetMeterValues(valueString, false),
                },
                new ConfigSettingAccessor
                {
                    Key = "NumberOfConnectors",
                    Getter = () => GenericGetter<int>(s => s.Evses.Sum(e => e.Connectors.Length)),
                },
                new ConfigSettingAccessor
                {
                    Key = "TemporarilyIncreaseChargerLogs",
                    Getter = () => PersistentChargePointStateManager.Get().Logging.TemporarilyIncrease.ToString(),
                    Setter = valueString =>
                    {
                        // The lock is held across the check and the persistent-state change, so
                        // this setter does not interleave with other code taking the same lock.
                        // The getter formats Logging.TemporarilyIncrease with bool ToString and
                        // reports True or False. The setter accepts true or false in any case.
                        lock (PersistentChargePointStateManager.Lock)
                        {
                            if (valueString.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                            {
                                PersistentChargePointStateManager.IncreaseLogs();
                                return ConfigurationStatus.Accepted;
                            }
                            else if (valueString.Equals("false", StringComparison.InvariantCultureIgnoreCase))
                            {
                                PersistentChargePointStateManager.DecreaseLogs(null);
                                return ConfigurationStatus.Accepted;
                            }
                            // Any other text, including an empty string, is rejected without
                            // changing state.
                            return ConfigurationStatus.Rejected;
                        }
                    }
                },

                new ConfigSettingAccessor
                {
                    Key = "HeartbeatInterval",
                    Getter = () => GenericGetter<int>(s => (int)s.CentralSystem.Client.HeartbeatInterval.TotalSeconds),
                    Setter = valueString => GenericSetter(
                        valueString, s => new ConfigProp(s.CentralSystem.Client, "HeartbeatInterval"))
                },
                new ConfigSettingAccessor
                {
                    Key = "WebSocketPingInterval",
                    Getter = () => GenericGetter<int>(s => (int)s.CentralSystem.Client.WebSocketPingInterval.TotalSeconds),
                    Setter = valueString => GenericSetter(
                        valueString, s => new ConfigProp(s.CentralSystem.Client, "WebSocketPingInterval"))
                },
                new ConfigSettingAccessor { Key = "GetConfigurationMaxKeys", Getter = () => "200" },
                new ConfigSettingAccessor { Key = "MinimumStatusDuration", Getter = () => "0" },
                new ConfigSettingAccessor
                {
                    Key = "MeterValuesAlignedDataMaxLength",
                    Getter = () => GenericGetter<int>(s => s.CentralSystem.Client.MeterValues.AlignedData.Length),
                },
                new ConfigSettingAccessor
                {
                    Key = "MeterValuesSampledDataMaxLength",
                    Getter = () => GenericGetter<int>(s => s.CentralSystem.Client.MeterValues.SampledData.Length),
                },

                new ConfigSettingAccessor { Key = "MaxEnergyOnInvalidId", Getter = () => "0" },
                new ConfigSettingAccessor { Key = "ResetRetries", Getter = () => "1" },
                new ConfigSettingAccessor { Key = "ConnectorPhaseRotation", Getter = () => "RST" },
                new ConfigSettingAccessor { Key = "ConnectorPhaseRotationMaxLength", Getter = () => "1" },
                new ConfigSettingAccessor { Key = "StopTransactionOnEVSideDisconnect", Getter = () => true.ToString() },
                new ConfigSettingAccessor { Key = "StopTransactionOnInvalidId", Getter = () => true.ToString() },
                new ConfigSettingAccessor { Key = "StopTxnAlignedData", Getter = () => "" },
                new ConfigSettingAccessor { Key = "StopTxnAlignedDataMaxLength", Getter = () => "0" },
                new ConfigSettingAccessor { Key = "StopTxnSampledData", Getter = () => "" },
                new ConfigSettingAccessor { Key = "StopTxnSampledDataMaxLength", Getter = () => "0" },
                new ConfigSettingAccessor { Key = "SupportedFeatureProfiles", Getter = () => "Core,FirmwareManagement,LocalAuthListManagement,Reservation,SmartCharging,RemoteTrigger" },
                new ConfigSettingAccessor { Key = "SupportedFeatureProfilesMaxLength", Getter = () => "6" },
                new ConfigSettingAccessor
                {
                    Key = "TransactionMessageRetryInterval",
                    Getter = () => GenericGetter<int>(s => (int)s.CentralSystem.Client.RetryInterval.TotalSeconds),
                    Setter = valueString => GenericSetter(valueString, s => new ConfigProp(s.CentralSystem.Client, "RetryInterval"))
                },
                new ConfigSettingAccessor { Key = "UnlockConnectorOnEVSideDisconnect", Getter = () => true.ToString() },
                new ConfigSettingAccessor { Key = "ReserveConnectorZeroSupported", Getter = () => false.ToString() },
                new ConfigSettingAccessor { Key = "ChargeProfileMaxStackLevel", Getter = () => "99" },
                new ConfigSettingAccessor { Key = "ChargingScheduleAllowedChargingRateUnit", Getter = () => "Current,Power" },
                new ConfigSettingAccessor { Key = "ChargingScheduleMaxPeriods", Getter = () => "86400" },
                new ConfigSettingAccessor { Key = "ConnectorSwitch3to1PhaseSupported", Getter = () => true.ToString() },
                new ConfigSettingAccessor { Key = "MaxChargingProfilesInstalled", Getter = () => "100" },

                new ConfigSettingAccessor
                {
                    Key = "Evses[0].Connectors[0].NumberOfPhases",
                    Getter = () => GenericGetter<NumberOfPhases>(s => s.Evses[0].Connectors[0].NumberOfPhases),
                },
                new ConfigSettingAccessor
                {
                    Key = "Evses[0].Connectors[0].Locking.IsPlugLockInstalled",
                    Getter = () => GenericGetter<bool>(s => s.Evses[0].Connectors[0].Locking.IsPlugLockingInstalled),
                },

                new ConfigSettingAccessor
                {
                    Key = "Payment.Pricing.Text",

                    Getter = () => GenericGetter<string>(s => JsonConvert.SerializeObject(s.Payment.Pricing.Text)),
                    Setter = valueString =>
                    {
                        // Deserializing first means malformed JSON, or JSON that does not fit
                        // LocalisedTextItem[], lands in the catch before any setting changes.
                        try
                        {
                            var newText = JsonConvert.DeserializeObject<LocalisedTextItem[]>(valueString);

                            // The settings object is read from the provider on each call; the new
                            // array is assigned into it and saved only when the text differs.
                            var newSettings = ChargePointSettingsProvider.Settings;

                            var oldTextJson = JsonConvert.SerializeObject(newSettings.Payment.Pricing.Text);
                            // Both sides are compared as re-serialized JSON, so whitespace or
                            // property order in the caller's text does not count as a change. An
                            // equal result is accepted without saving.
                            if (JsonConvert.SerializeObject(newText).CompareTo(oldTextJson) == 0)
                            {
                                return ConfigurationStatus.Accepted;
                            }

                            newSettings.Payment.Pricing.Text = newText;
                            ChargePointSettingsProvider.Save(newSettings);

                            // A real change is saved and reported as RebootRequired, whereas
                            // GenericSetter reports Accepted for a plain success.
                            return ConfigurationStatus.RebootRequired;
                        }
                        catch
                        {
                            // Any exception, from parsing or from saving, is reported as Rejected.
                            return ConfigurationStatus.Rejected;
                        }
                    },
                },
                new ConfigSettingAccessor
                {
                    Key = "Payment.Pricing.Items",
                    Getter = () => GenericGetter<string>(s => JsonConvert.SerializeObject(s.Payment.Pricing.Items)),
                    Setter = valueString =>
                    {
                        // Same parse, compare and save sequence as Payment.Pricing.Text, applied
                        // to PricingItem[].
                        try
                        {
                            var newItems = JsonConvert.DeserializeObject<PricingItem[]>(valueString);

                            var newSettings = ChargePointSettingsProvider.Settings;

                            var oldTextJson = JsonConvert.SerializeObject(newSettings.Payment.Pricing.Items);
                            if (JsonConvert.SerializeObject(newItems).CompareTo(oldTextJson) == 0)
                            {
                                return ConfigurationStatus.Accepted;
                            }

                            newSettings.Payment.Pricing.Items = newItems;
                            ChargePointSettingsProvider.Save(newSettings);

                            return ConfigurationStatus.RebootRequired;
                        }
                        catch
                        {
                            return ConfigurationStatus.Rejected;
                        }
                    },
                },
            };

            // For this one model value only the base table is returned, without the second-EVSE
            // entries.
            if (ChargePointModelProvider.Model == ChargePointModel.Zenvibex_Dynasty_Minus)
            {
                return list;
            }
            // The array is copied into a list so the Evses[1] accessors can be appended, then
            // turned back into an array.
            var connectorConfigs = list.ToList();
            connectorConfigs.AddRange(
                new List<ConfigSettingAccessor>
                {
                    new ConfigSettingAccessor
                    {
                        // For the second EVSE the two renamed connector keys are handled by
                        // accessors that write the long property names directly. For Evses[0] the
                        // same pair goes through KeyTransform and the generic updater.
                        Key = "Evses[1].Connectors[0].NumberOfPhases",
                        Getter = () => GenericGetter<NumberOfPhases>(s => s.Evses[1].Connectors[0].NumberOfPhases),
                    },
                    new ConfigSettingAccessor
                    {
                        Key = "Evses[1].Connectors[0].Locking.IsPlugLockInstalled",
                        Getter = () => GenericGetter<bool>(s => s.Evses[1].Connectors[0].Locking.IsPlugLockingInstalled),
                    },
                    new ConfigSettingAccessor
                    {
                        Key = "Evses[1].Connectors[0].DifferentCurrForSinglePhase",
                        Getter = () => GenericGetter<bool>(s => s.Evses[1].Connectors[0].UseDifferentLimitForSinglePhaseCharging),
                        Setter = valueString => GenericSetter(
                            valueString, s => new ConfigProp(s.Evses[1].Connectors[0], "UseDifferentLimitForSinglePhaseCharging"))
                    },
                    new ConfigSettingAccessor
                    {
                        Key = "Evses[1].Connectors[0].Locking.IsPlugLockEnabled",
                        Getter = () => GenericGetter<bool>(s => s.Evses[1].Connectors[0].Locking.IsPlugLockingEnabled),
                        Setter = valueString => GenericSetter(
                            valueString, s => new ConfigProp(s.Evses[1].Connectors[0].Locking, "IsPlugLockingEnabled"))
                    },
                }
            );
            list = connectorConfigs.ToArray();

            return list;
        }

        /// <summary>
        /// Builds the comma-separated text form. Each measurand is serialized to JSON and stripped
        /// of double quotes, so a value serialized as "Voltage" contributes Voltage. An empty array
        /// yields an empty string.
        /// </summary>
        private static string GetMeterValues(MeasurandType[] list)
        {
            var arr = new List<string>();
            foreach (var mv in list)
            {
                arr.Add(JsonConvert.SerializeObject(mv).Replace("\"", ""));
            }

            return string.Join(",", arr);
        }

        /// <summary>
        /// Parses a comma-separated measurand list and stores it into AlignedData when
        /// useAlignedData is true, otherwise into SampledData. Each array is reached by two keys,
        /// the short name and the full settings path. A null or empty value clears the array. Items
        /// are not trimmed before parsing.
        /// </summary>
        private static ConfigurationStatus SetMeterValues(string valueString, bool useAlignedData)
        {
            try
            {
                MeasurandType[] newValue;
                string newValueJson;
                if (string.IsNullOrEmpty(valueString))
                {
                    newValueJson = "[]";
                    newValue = JsonConvert.DeserializeObject<MeasurandType[]>(newValueJson);
                }
                else
                {
                    // Text containing an underscore is refused by throwing, which the catch below
                    // logs and turns into Rejected.
                    if (valueString.Contains("_"))
                    {
                        throw new Exception($"MeasurandType contains _ [{valueString}]");
                    }
                    // Each item becomes a JSON string: Voltage,Current.Import becomes
                    // ["Voltage","Current.Import"], and the enum array is then read from that
                    // JSON. An item that does not map to a MeasurandType makes deserialization
                    // throw.
                    newValueJson = JsonConvert.SerializeObject(valueString.Split(","));
                    newValue = JsonConvert.DeserializeObject<MeasurandType[]>(newValueJson);
                }

                var ch = ChargePointSettingsProvider.Settings;
                var mvs = ch.CentralSystem.Client.MeterValues;
                var json = JsonConvert.SerializeObject(useAlignedData ? mvs.AlignedData : mvs.SampledData);

                // The JSON of the caller's strings is compared with the JSON of the stored enum
                // array. A match needs the stored values to serialize to the same names in the
                // same order, so reordering the list counts as a change. An empty request matches
                // an empty stored array as [] on both sides.
                if (newValueJson.CompareTo(json) == 0)
                {
                    return ConfigurationStatus.Accepted;
                }

                if (useAlignedData)
                {
                    mvs.AlignedData = newValue;
                }
                else
                {
                    mvs.SampledData = newValue;
                }

                // A change is saved and reported as RebootRequired.
                ChargePointSettingsProvider.Save(ch);

                return ConfigurationStatus.RebootRequired;
            }
            catch (Exception ex)
            {
                // Errors are logged with an empty message and mapped to Rejected; this covers bad
                // input as well as failures while reading or saving settings.
                _log.Error(ex, "");
                return ConfigurationStatus.Rejected;
            }
        }

        /// <summary>
        /// Reads the current settings on each call and formats the selected value with ToString, so
        /// booleans come out as True or False.
        /// </summary>
        private static string GenericGetter<T>(Func<ChargePointSettings, T> getter)
        {
            var settings = ChargePointSettingsProvider.Settings;
            return getter(settings).ToString();
        }

        /// <summary>
        /// Writes one property through SettingsUpdater, given the owning object and property name
        /// from the selector. Settings are saved for Success, RestartRequired and AcceptedComFailed
        /// but not for NoChange; the last two of these answer RebootRequired. Results not named
        /// here become Rejected, whereas SetConfiguration maps its unnamed results to
        /// InvalidFormat.
        /// </summary>
        private static ConfigurationStatus GenericSetter(string valueString, Func<ChargePointSettings, ConfigProp> setter)
        {
            var settings = ChargePointSettingsProvider.Settings;
            // The selector must return a node inside this same settings object, because that
            // object is what gets saved after the update.
            var prop = setter(settings);
            var updater = new SettingsUpdater(settings);
            switch (updater.Update(prop.Node, prop.PropName, valueString))
            {
                case SettingsUpdaterResult.NoChange:
                    return ConfigurationStatus.Accepted;
                case SettingsUpdaterResult.Success:
                    ChargePointSettingsProvider.Save(settings);
                    return ConfigurationStatus.Accepted;
                case SettingsUpdaterResult.RestartRequired:
                case SettingsUpdaterResult.AcceptedComFailed:
                    ChargePointSettingsProvider.Save(settings);
                    return ConfigurationStatus.RebootRequired;
                case SettingsUpdaterResult.ReadOnly:
                    return ConfigurationStatus.NotSupported;
                default:
                    return ConfigurationStatus.Rejected;
            }
        }

        /// <summary>
        /// Routes one set request, and the order of checks decides which handler owns a key:
        /// power-management keys first, then VerboseLogsEnabled, then the accessor table, then the
        /// KeyTransform rename and the generic updater. For example, ConnectionTimeOut is caught by
        /// the accessor table, while LocalPreAuthorize is renamed to
        /// Authorization.LocalPreAuthorize and written by path.
        /// </summary>
        public ConfigurationStatus SetConfiguration(string key, string value)
        {
            if (key.StartsWith("BuildingPowerSupplyLimits."))
            {
                return SetPMConfiguration(key, value);
            }

            // StartsWith means any key beginning with VerboseLogsEnabled takes this branch, not
            // only the exact key.
            if (key.StartsWith("VerboseLogsEnabled"))
            {
                bool? b;
                // Only true or false, in any case, is accepted; other text is rejected before any
                // state changes.
                if (value.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                {
                    b = true;
                }
                else if (value.Equals("false", StringComparison.InvariantCultureIgnoreCase))
                {
                    b = false;
                }
                else
                {
                    return ConfigurationStatus.Rejected;
                }

                try
                {
                    if (b.Value)
                    {
                        PersistentChargePointStateManager.IncreaseLogs();
                    }
                    else
                    {
                        PersistentChargePointStateManager.DecreaseLogs(null);
                    }
                    // With power management enabled the same change is forwarded to the master.
                    // The local change has already been made when that call runs, so an exception
                    // from it reports Rejected while the local log level stays changed.
                    if (ChargePointSettingsProvider.Settings.PowerManagement.IsEnabled())
                    {
                        PowerManagementServiceProvider.GetService().CallMasterSync<IncreaseLogsResponse>(new IncreaseLogsRequest() { Increase = b.Value });
                    }
                    return ConfigurationStatus.Accepted;
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Increase verbose logs failed.");
                    return ConfigurationStatus.Rejected;
                }
            }

            if (_configAccessors.TryGetValue(key, out var a))
            {
                // An accessor marked read-only answers NotSupported without its Setter being
                // called.
                return a.IsReadOnly ? ConfigurationStatus.NotSupported : a.Setter(value);
            }

            // Renaming happens only after the accessor lookup, so a KeyTransform name that is also
            // an accessor key never reaches the updater.
            if (KeyTransform.TryGetValue(key, out var newKey))
            {
                key = newKey;
            }

            var settings = ChargePointSettingsProvider.Settings;
            var svc = InternalEventQueueAccessProvider.Get();
            // Unlike GenericSetter, this updater takes the internal event queue from
            // InternalEventQueueAccessProvider as well as the settings, and resolves the key by
            // path.
            var updater = new ChargePointSettingsUpdater(settings, svc);
            // The mapping matches GenericSetter except that UnknownKey gives Rejected and any
            // other unlisted result gives InvalidFormat.
            switch (updater.Update(key, value))
            {
                case SettingsUpdaterResult.NoChange:
                    return ConfigurationStatus.Accepted;
                case SettingsUpdaterResult.Success:
                    ChargePointSettingsProvider.Save(settings);
                    return ConfigurationStatus.Accepted;
                case SettingsUpdaterResult.RestartRequired:
                case SettingsUpdaterResult.AcceptedComFailed:
                    ChargePointSettingsProvider.Save(settings);
                    return ConfigurationStatus.RebootRequired;
                case SettingsUpdaterResult.ReadOnly:
                    return ConfigurationStatus.NotSupported;
                case SettingsUpdaterResult.UnknownKey:
                    return ConfigurationStatus.Rejected;
                default:
                    return ConfigurationStatus.InvalidFormat;
            }
        }

        /// <summary>
        /// Forwards one power-management key to the master and maps its reply; nothing is saved
        /// locally here. Keys must appear in PMTransforms with a false read-only flag. For example,
        /// BuildingPowerSupplyLimits.LoadGuardSerial is rejected by its flag, while
        /// BuildingPowerSupplyLimits.IsEnabled is sent unchanged.
        /// </summary>
        public ConfigurationStatus SetPMConfiguration(string key, string value)
        {
            // With power management disabled every such key is rejected, even one that is listed.
            if (!ChargePointSettingsProvider.Settings.PowerManagement.IsEnabled())
            {
                return ConfigurationStatus.Rejected;
            }

            try
            {
                // FirstOrDefault on a value tuple returns a tuple of defaults, so a missing key
                // shows up as a null Item1 rather than a null result.
                var retuple = PMTransforms.Where(x => x.Item1 == key).FirstOrDefault();
                if (retuple.Item1 == null || retuple.Item3 == true)
                {
                    return ConfigurationStatus.Rejected;
                }
                else if (retuple.Item2 != null)
                {
                    key = retuple.Item2;
                }
                // The request carries a dictionary holding just this one key and value, and the
                // master's Result is read from the returned response.
                var callResult = PowerManagementServiceProvider.GetService().CallMasterSync<SetMasterSettingsResponse>(new SetMasterSettingsRequest()
                    {
                        Values = new Dictionary<string, string>()
                        {
                            {key, value}
                        }
                    });
                // NoChange and Success both give Accepted, since no local save depends on the
                // difference.
                switch (callResult.Result)
                {
                    case SettingsUpdaterResult.NoChange:
                    case SettingsUpdaterResult.Success:
                        return ConfigurationStatus.Accepted;
                    case SettingsUpdaterResult.RestartRequired:
                    case SettingsUpdaterResult.AcceptedComFailed:
                        return ConfigurationStatus.RebootRequired;
                    case SettingsUpdaterResult.ReadOnly:
                        return ConfigurationStatus.NotSupported;
                    case SettingsUpdaterResult.UnknownKey:
                    default:
                        return ConfigurationStatus.Rejected;
                }
            }
            catch
            {
                // Any exception, including a failed master call, becomes Rejected.
                return ConfigurationStatus.Rejected;
            }
        }

        /// <summary>
        /// Answers a get request. A null or empty key array returns the full listing. Otherwise
        /// each requested key is looked up, and unknown ones go into UnknownKeys under the name the
        /// caller used. Ordinary keys come first and power-management keys after them, whatever the
        /// request order, and a key requested twice appears twice.
        /// </summary>
        public GetConfigurationResult GetConfiguration(string[] keys)
        {
            List<ConfigurationSetting> configurationSettings;
            var unknownKeys = new List<string>();
            if (keys == null || !keys.Any())
            {
                configurationSettings = GetAllConfigSettings();
            }
            else
            {
                configurationSettings = new List<ConfigurationSetting>();
                // One updater over the current settings serves every path lookup in this request.
                var updater = new SettingsUpdater(ChargePointSettingsProvider.Settings);

                // Keys are split by the power-management prefix so the master is asked once for
                // all of them rather than once per key.
                List<string> chargePointKeys = keys.Where(k => !k.StartsWith("BuildingPowerSupplyLimits.")).ToList();
                List<string> pmKeys = keys.Where(k => k.StartsWith("BuildingPowerSupplyLimits.")).ToList();

                foreach (var key in chargePointKeys)
                {
                    // The accessor table is checked before KeyTransform and the updater, in the
                    // same order SetConfiguration uses.
                    if (_configAccessors.TryGetValue(key, out var a))
                    {
                        var configSetting = new ConfigurationSetting
                        {
                            Key = a.Key,
                            IsReadonly = a.IsReadOnly,
                            Value = a.Getter(),
                        };
                        configurationSettings.Add(configSetting);
                    }
                    else
                    {
                        if (!KeyTransform.TryGetValue(key, out var newKey))
                        {
                            newKey = key;
                        }

                        // A null from Get means the path is unknown; the caller's original key is
                        // reported, not the renamed one.
                        var configurationSetting = updater.Get(newKey);
                        if (configurationSetting == null)
                        {
                            unknownKeys.Add(key);
                        }
                        else
                        {
                            // The result is relabelled with the caller's key, so a renamed key
                            // such as LocalAuthListEnabled comes back under that name.
                            configurationSetting.Key = key;
                            configurationSettings.Add(configurationSetting);
                        }
                    }
                }

                if (pmKeys.Count > 0)
                {
                    // All master settings are fetched once and filtered. If that fetch fails the
                    // list is empty, and every requested power-management key is reported unknown.
                    // Matching uses the external names from PMTransforms, so asking for a
                    // master-side name such as
                    // BuildingPowerSupplyLimits.MaxClusterCurrentWhenLoadGuardCommFailsL1 finds
                    // nothing.
                    List<ConfigurationSetting> pmSettings = GetAllPMConfigSettings();
                    foreach(string pmKey in pmKeys) {
                        ConfigurationSetting pmSetting = pmSettings.Where(k => k.Key == pmKey).FirstOrDefault();
                        if (pmSetting == null)
                        {
                            unknownKeys.Add(pmKey);
                        }
                        else
                        {
                            configurationSettings.Add(pmSetting);
                        }
                    }
                }
            }

            return new GetConfigurationResult
            {
                Settings = configurationSettings,
                UnknownKeys = unknownKeys
            };
        }

        /// <summary>
        /// Builds the full listing in a fixed sequence: renamed keys under their external names,
        /// keys with unchanged paths, the second EVSE's keys for one model, every accessor, then
        /// power-management settings from the master.
        /// </summary>
        private List<ConfigurationSetting> GetAllConfigSettings()
        {
            var configurationSettings = new List<ConfigurationSetting>();
            var updater = new SettingsUpdater(ChargePointSettingsProvider.Settings);
            foreach (var (key, value) in KeyTransform)
            {
                // Errors in this loop are not caught, so every KeyTransform target needs to
                // resolve for the listing to be returned.
                var setting = updater.Get(value);
                setting.Key = key;
                configurationSettings.Add(setting);
            }

            // Paths that return null or whose lookup throws are skipped, so the rest of the list
            // still appears.
            foreach (var key in UnmodifiedKeyList)
            {
                try
                {
                    var setting = updater.Get(key);
                    setting.Key = key;
                    configurationSettings.Add(setting);
                }
                catch
                {
                    // ignored
                }
            }

            // The second EVSE's paths are listed only for this model value.
            if (ChargePointModelProvider.Model == ChargePointModel.Zenvibex_Dynasty)
            {
                foreach (var key in UnmodifiedKeyListForConnector2)
                {
                    try
                    {
                        var setting = updater.Get(key);
                        setting.Key = key;
                        configurationSettings.Add(setting);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            
            // Accessor getters that throw are skipped, dropping just that key from the listing.
            foreach (var (key, cfg) in _configAccessors)
            {
                try
                {
                    var setting = new ConfigurationSetting
                    {
                        Key = cfg.Key,
                        IsReadonly = cfg.IsReadOnly,
                        Value = cfg.Getter(),
                    };
                    configurationSettings.Add(setting);
                }
                catch
                {
                    // ignored
                }
            }

            // Power-management settings come last; when the master cannot be reached this adds
            // nothing.
            List<ConfigurationSetting> pmSettings = GetAllPMConfigSettings();
            configurationSettings.AddRange(pmSettings);

            return configurationSettings;
        }
        /// <summary>
        /// Asks the master for its settings in one call and lists them through
        /// SettingsLister.GetPropertyValues, starting from an empty prefix. Only those named in
        /// PMTransforms are kept, each renamed to its external key and marked read-only from the
        /// tuple's flag.
        /// </summary>
        private List<ConfigurationSetting> GetAllPMConfigSettings()
        {
            var configurationSettings = new List<ConfigurationSetting>();

            try
            {
                var response = PowerManagementServiceProvider.GetService().CallMasterSync<GetMasterSettingsResponse>(new GetMasterSettingsRequest());
                var pmSettings = new List<ConfigurationSetting>();
                SettingsLister.GetPropertyValues(pmSettings, response.Settings, "");

                foreach(var setting in pmSettings)
                {
                    // A master setting may match by either name, so a setting listed as
                    // BuildingPowerSupplyLimits.MaxClusterCurrentWhenLoadGuardCommFailsL1 is
                    // reported as BuildingPowerSupplyLimits.OutCurrLGCommFailoverL1.
                    var newKeyInfo = PMTransforms.Where(x => x.Item1 == setting.Key || x.Item2 == setting.Key).FirstOrDefault();
                    if (newKeyInfo.Item1 != null)
                    {
                        setting.IsReadonly = newKeyInfo.Item3;
                        setting.Key = newKeyInfo.Item1;
                        configurationSettings.Add(setting);
                    }
                }
            }
            catch
            {
                // ignored
            }

            // If anything throws, the settings matched before the failure are returned, which is
            // an empty list when the master call itself fails.
            return configurationSettings;
        }
    }
}
