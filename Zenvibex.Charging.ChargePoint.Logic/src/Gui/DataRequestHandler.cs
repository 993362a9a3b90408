/*
 * Gathers charger status for the GUI from settings, the central-system comm handler, power
 * management, the event-thread snapshot and the energy meters, and serves it two ways: a timer
 * pushes a ChargerDataNotification through the client every second, and callers can request it
 * directly. GetChargerData is the shared builder. ToEvseData fills one entry per EVSE, and
 * ToLocalTime converts stored times to the configured zone. GetSystemInformationScreenData answers
 * three numbered info pages and reuses GetChargerData on page 2. PinEnteredScreenData turns a
 * typed PIN into a card-swipe event. The timer starts in the constructor and runs until Dispose.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Timers;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.Time;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Services;
using Zenvibex.Charging.ChargePoint.Services.PowerManagement;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Wifi;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.Gui.Common;
using EvseInfo = Zenvibex.Charging.Common.BE.EvseInfo;
using MobileRegistration = Zenvibex.Charging.ChargePoint.Drivers.MobileRegistration;
using NetworkState = Zenvibex.Charging.ChargePoint.Drivers.NetworkState;

namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
    internal class DataRequestHandler : IDisposable
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly Client _client;
        private readonly DriverCollection _drivers;

        /// <summary>
        /// Fetched anew on every read, so GetChargerData copies it to a local once and keeps all of
        /// its fields from the same snapshot.
        /// </summary>
        private static EventThreadStateSnapshot EventThreadState => EventThreadStateSnapshotProvider.Get();

        /// <summary>
        /// Target zone for ToLocalTime, created once for each handler.
        /// </summary>
        private readonly TimeZoneInfo _timeZoneInfo = TimeZoneInfoFactory.Create();
        private readonly System.Timers.Timer _evseDataTimer = new System.Timers.Timer();

        public DataRequestHandler(Client client, DriverCollection drivers)
        {
            _client = client;
            _drivers = drivers;

            // Elapsed fires every 1000 ms on a thread-pool thread because AutoReset defaults to
            // true, so pushes begin as soon as the handler is built.
            _evseDataTimer.Interval = 1000;
            _evseDataTimer.Elapsed += SendEvseData;
            _evseDataTimer.Start();
        }

        public void Dispose()
        {
            // Stops further pushes before releasing the timer; the client is not disposed here.
            _evseDataTimer.Stop();
            _evseDataTimer.Dispose();
        }

        private void SendEvseData(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Copies the fields of a freshly built ChargerData into the notification type that the
            // client sends.
            var chargerData = GetChargerData();
            var notification = new ChargerDataNotification
            {
                CentralSystem = chargerData.CentralSystem,
                PowerManagement = chargerData.PowerManagement,
                FaultFlags = chargerData.FaultFlags,
                Pfc = chargerData.Pfc,
                Evses = chargerData.Evses
            };
            // Wait blocks the timer thread until Notify's task finishes, so a failure from Notify
            // surfaces here as an AggregateException.
            _client.Notify(notification).Wait();
        }

        public ChargerData GetChargerData()
        {
            var settings = ChargePointSettingsProvider.Settings;
            var commHandler = CommHandlerProvider.Instance;
            var powerManagementService = PowerManagementServiceProvider.GetService();
            // Read once so that FaultFlags, the departure time and the EVSE entries all come from
            // one snapshot.
            var eventThreadState = EventThreadState;

            // With no snapshot, FaultFlags is 0, the departure is null and Evses is empty, while
            // central-system and power-management status are still filled. Power management counts
            // as connected if either the primary or the secondary master is connected.
            // ToDictionary keys the entries by EvseId and throws on a duplicate id.
            var result = new ChargerData
            {
                CentralSystem = new CentralSystemData
                {
                    Connected = commHandler.CommunicationStatus == CentralSystemCommunicationStatus.Connected
                },
                PowerManagement = new PowerManagementData
                {
                    Connected = powerManagementService.IsPrimaryMasterConnected || powerManagementService.IsSecondaryMasterConnected
                },
                FaultFlags = eventThreadState?.ChargePoint.FaultFlags ?? 0,
                Pfc = new PfcData
                {
                    AuthorisationType = settings.Authorization.Type,
                    DepartureLocal = eventThreadState == null
                        ? (DateTime?)null
                        : ToLocalTime(eventThreadState.PrepareForCharging.PlannedDepartureTime)
                },
                Evses = eventThreadState == null
                    ? new Dictionary<int, EvseData>()
                    : eventThreadState.Evses.ToDictionary(e => e.EvseId, ToEvseData)
            };

            return result;
        }

        /// <summary>
        /// Builds one EVSE's display data from its event-thread info plus a live sample from the
        /// energy meter selected by that EVSE's settings.
        /// </summary>
        private EvseData ToEvseData(EvseInfo evse)
        {
            var energyMeterService =
                EnergyMeterServiceProvider.Get(ChargePointSettingsProvider.Settings.Evses.GetEvseById(evse.EvseId));
            var cd = evse.ChargingData;
            var meterSample = energyMeterService.GetSample();
            var activePower = meterSample.ActivePower;
            var sessionMax = energyMeterService.GetMaxSessionPower();
            // Dividing the meter difference by 1e6 gives kWh: a Total of 12,500,000 minus a start
            // of 2,500,000 gives 10. With a KmPerKWh of 6, Range then becomes 60.
            var energy = (float)(meterSample.MeterValue.Total - cd.MeterValueAtStart) / 1e6f; //[kWh]
            return new EvseData
            {
                ChargingMode = cd.ChargingMode,
                DepartureLocal = ToLocalTime(cd.PlannedDepartureTime),
                EvseState = evse.State,
                ConnectorFault = evse.ConnectorFault,
                FaultFlags = evse.FaultFlags,
                IsCableInCharger = evse.ChargingData.IsCableInCharger,
                Target = evse.ChargingData.OutputPowerOnConnectorKw,
                Power = activePower.Total, //[kW]
                SessionMax = sessionMax, //[kW]
                Energy = energy,
                Range = energy * cd.KmPerKWh,
                StartTime = cd.StartTimeUtc,
                EndTime = cd.EndTimeUtc,
            };
        }

        /// <summary>
        /// Page 1 returns communication data, page 2 power data and page 3 about data. Any other
        /// page, or an exception that escapes a page, yields an empty response, and the log entry
        /// is the only trace.
        /// </summary>
        public SystemInformationScreenResponse GetSystemInformationScreenData(SystemInformationScreenRequest req)
        {
            var commHandler = CommHandlerProvider.Instance;

            try
            {
                var settings = ChargePointSettingsProvider.Settings;

                if (req.Page == 1)
                {
                    // Each interface below has its own try/catch, so a failed Wi-Fi, GSM or
                    // Ethernet query leaves only that interface at its false or empty defaults.
                    var wifiService = WifiProvider.GetInstance();
                    var wifiConnected = false;
                    var wifiIp = "";
                    var wifiMac = "";
                    var wifiStrength = "";
                    var wifiSsid = "";
                    // Wi-Fi is queried only when it is both installed and enabled; otherwise it
                    // reports disconnected with empty fields.
                    if (settings.Network.Wifi.IsInstalled && settings.Network.Wifi.IsEnabled)
                    {
                        try
                        {
                            // The TimeSpan here is 70 seconds (0 h, 1 min, 10 s).
                            var wifiStatus = wifiService.GetCachedStatus(new TimeSpan(0, 1, 10));
                            wifiConnected = wifiStatus.LinkIsUp;
                            wifiIp = wifiStatus.WanAddress.ToString();
                            wifiMac = wifiStatus.WanMac;
                            wifiStrength = wifiStatus.LinkStrength.ToString();
                            wifiSsid = wifiStatus.LinkName ?? "";
                            // Math.Min keeps Substring in range: a 30-character SSID is cut to its
                            // first 22 characters, and a shorter one is kept whole.
                            wifiSsid = wifiSsid.Substring(0, Math.Min(wifiSsid.Length, 22));
                        }
                        catch
                        {
                            _log.Warn($"Can't get Wifi data");
                        }
                    }

                    var gsmConnected = false;
                    var gsmIp = "";
                    var gsmStrength = "";
                    var gsmOperator = "";
                    if (settings.Network.Gsm.IsInstalled && settings.Network.Gsm.IsEnabled)
                    {
                        try
                        {
                            var netState = _drivers.Network.State;
                            // Result blocks until the modem registration query completes. A null
                            // registration gives a strength of "0" and an empty operator.
                            var mobileState = _drivers.Modem.GetRegistration().Result;

                            gsmConnected = netState.Gsm.Connected;
                            gsmIp = netState.Gsm.Ipv4.Address.ToString();
                            gsmStrength = (mobileState?.Strength ?? 0).ToString();
                            gsmOperator = mobileState?.Name ?? "";
                            // Same 22-character cut as the SSID.
                            gsmOperator = gsmOperator.Substring(0, Math.Min(gsmOperator.Length, 22));
                        }
                        catch
                        {
                            _log.Warn($"Can't get GSM data");
                        }
                    }

                    // With no configured client server this is null, and the communication type
                    // is left empty.
                    var ccsc = settings.CentralSystem.Client.Servers?.FirstOrDefault();

                    var eth0Connected = false;
                    var eth0Ip = "";
                    var eth0Mac = "";
                    try
                    {
                        var netState = _drivers.Network.State;
                        eth0Connected = netState.Eth0.Connected;
                        // Address?. lets a missing IPv4 address give a null EthernetIp instead of
                        // jumping to the catch.
                        eth0Ip = _drivers.Network.State.Eth0.Ipv4.Address?.ToString();
                        eth0Mac = _drivers.Network.State.Eth0.Mac;
                    }
                    catch
                    {
                        _log.Warn($"Can't get ethernet data");
                    }

                    return new SystemInformationScreenResponse
                    {
                        Communication = new SystemInfoCommunication
                        {
                            EthernetConnected = eth0Connected,
                            EthernetIp = eth0Ip,
                            EthernetMac = eth0Mac,
                            WifiConnected = wifiConnected,
                            WifiIp = wifiIp,
                            WifiMac = wifiMac,
                            WifiName = wifiSsid,
                            WifiStrength = wifiStrength,
                            GsmConnected = gsmConnected,
                            GsmIp = gsmIp,
                            GsmOperator = gsmOperator,
                            GsmStrength = gsmStrength,
                            CentralSystemConnected = commHandler.CommunicationStatus == CentralSystemCommunicationStatus.Connected,
                            CentralSystemCommunicationType = ccsc?.Protocol.ToString() ?? ""
                        }
                    };
                }
                else if (req.Page == 2)
                {
                    // Voltages come from the meter of EVSE id 1, and the limits come from the
                    // first connector of the first EVSE settings entry.
                    var meterService = EnergyMeterServiceProvider.Get(settings.Evses.GetEvseById(1));
                    var voltages = meterService.GetVoltages();
                    var connectorSettings = settings.Evses[0].Connectors[0];
                    // The single-phase custom limit is used only when the grid connection is
                    // single-phase and the connector opts into a separate single-phase limit;
                    // otherwise CustomMaxCurrent applies.
                    var maxCurrent = settings.Evses[0].GridConnection.ConnectedToASinglePhase && connectorSettings.UseDifferentLimitForSinglePhaseCharging ? connectorSettings.CustomMaxCurrentSinglePhase : connectorSettings.CustomMaxCurrent;
                    var maxCurrentConn2 = 0;
                    // A second connector is reported only on the ThreePhase22KwCcs model; on any
                    // other model MaxCurrentConn2 stays 0.
                    if (ChargePointModelProvider.Model == ChargePointModel.ThreePhase22KwCcs)
                    {
                        connectorSettings = settings.Evses[1].Connectors[0];
                        maxCurrentConn2 = settings.Evses[1].GridConnection.ConnectedToASinglePhase && connectorSettings.UseDifferentLimitForSinglePhaseCharging ? connectorSettings.CustomMaxCurrentSinglePhase : connectorSettings.CustomMaxCurrent;
                    }

                    var isEnabled = false;
                    try
                    {
                        // ClusterConnected comes from a synchronous call to the power-management
                        // master, and it stays false if that call fails.
                        var pmsResponse = PowerManagementServiceProvider.GetService().CallMasterSync<GetClusterShortStatusResponse>(new GetClusterShortStatusRequest());
                        isEnabled = pmsResponse.IsEnabled;
                    }
                    catch
                    {
                        _log.Warn($"Can't get PM response");
                    }

                    // A fresh ChargerData supplies each EVSE's session maximum in kW.
                    var chargerData = GetChargerData();

                    var power1 = 0f;
                    var power2 = 0f;
                    try
                    {
                        // Dividing the kW session maximum by 0.23 gives the reported charging
                        // current, so 6.9 kW becomes 30. The empty catch covers a missing EVSE 1,
                        // whose dictionary lookup throws, and leaves the value at 0.
                        power1 = chargerData.Evses[1].SessionMax / 0.23f;
                    }
                    catch { }

                    if (ChargePointModelProvider.Model == ChargePointModel.ThreePhase22KwCcs)
                    {
                        try
                        {
                            // Same conversion for EVSE 2, tried only on the two-connector model.
                            power2 = chargerData.Evses[2].SessionMax / 0.23f;
                        }
                        catch
                        {
                        }
                    }

                    return new SystemInformationScreenResponse
                    {
                        Power = new SystemInfoPower
                        {
                            ClusterConnected = isEnabled,
                            MaxCurrentConn1 = maxCurrent,
                            MaxCurrentConn2 = maxCurrentConn2,
                            MaxChargingCurrentConn1 = power1,
                            MaxChargingCurrentConn2 = power2,
                            L1U = voltages.L1,
                            L2U = voltages.L2,
                            L3U = voltages.L3
                        }
                    };
                }
                else if (req.Page == 3)
                {
                    return new SystemInformationScreenResponse
                    {
                        About = new SystemInfoAbout
                        {
                            Model = _drivers.BoardInfo.GetModelName(),
                            Serial = _drivers.BoardInfo.GetSerialNumber(),
                            SWVersion = Zenvibex.Charging.Common.Const.OneVersionToRuleThemAll,
                            HWVersion = _drivers.BoardInfo.GetHardwareVersion()
                        }
                    };
                }
                else
                {
                    _log.Warn($"page {req.Page} requested is out of range.");
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "");
            }

            return new SystemInformationScreenResponse();
        }

        /// <summary>
        /// Prefixes the PIN with "#", so 1234 becomes "#1234", and queues it as an
        /// RfidCardSwipedInternalEvent. It returns null because there is no screen data to send
        /// back.
        /// </summary>
        public static object PinEnteredScreenData(PinEnteredRequest req)
        {
            var internalEventQueue = InternalEventQueueAccessProvider.Get();
            var idTag = new IdTag("#" + req.Pin);
            internalEventQueue.Enqueue(new Common.InternalEvents.RfidCardSwipedInternalEvent(idTag));
            return null;
        }

        /// <summary>
        /// Treats any non-UTC time as UTC without shifting its ticks, since ConvertTimeFromUtc
        /// throws for a Local kind. For example, 08:00 Unspecified becomes 08:00 UTC and is then
        /// converted to the configured zone.
        /// </summary>
        private DateTime ToLocalTime(DateTime time)
        {
            if (time.Kind != DateTimeKind.Utc)
            {
                time = new DateTime(time.Ticks, DateTimeKind.Utc);
            }

            return TimeZoneInfo.ConvertTimeFromUtc(time, _timeZoneInfo);
        }
    }
}
