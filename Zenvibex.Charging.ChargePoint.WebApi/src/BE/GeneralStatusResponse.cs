/*
 * Describes a nested status snapshot of the charger for the web client: authorization type,
 * central system link, each EVSE with its connectors, GSM and Wi-Fi links, power management, a
 * fault count and total operating time. Each Evse owns an array of Connector, and each Connector
 * carries a live OnlineData block and a LastSession summary. LoadGuard and Cluster are reached
 * only through PowerManagement. All members are public fields with no logic, so the values are
 * whatever the code that builds the response assigns.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Settings;
using System;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class GeneralStatusResponse
    {
        public Authorization authorization;
        public CentralSystem centralSystem;
        /// <summary>
        /// Connector data is reached as evses[i].connectors[j].
        /// </summary>
        public Evse[] evses;
        public Gsm gsm;
        public Wifi wifi;
        public PowerManagement powerManagement;
        public int latestFaults;
        public TimeSpan chargerTotalOperatingTime;

        public class Authorization
        {
            public AuthorizationType type;
        }

        public class CentralSystem
        {
            public CentralSystemCommunicationStatus status;
        }

        public class Cluster
        {
            public bool isEnabled;
            public bool allChargersConnected;
            public float totalPower;
            public float maxCurrentL1;
            public float maxCurrentL2;
            public float maxCurrentL3;
        }

        public class Connector
        {
            public int connectorId;
            public NumberOfPhases numberOfPhases;
            public ConnectorType type;
            /// <summary>
            /// Connector current limits are whole numbers, while Cluster and LoadGuard hold their
            /// per-phase limits as floats.
            /// </summary>
            public int maxCurrentL1;
            public int maxCurrent1Phase;
            public int maxCurrent3Phase;
            public int hardwareMaxCurrent;
            public float hardwareMaxVoltage;
            public OnlineData onlineData;
            public LastSession lastSession;
        }

        public class Evse
        {
            public int evseId;
            public string evseCode;
            public Connector[] connectors;
        }

        public class Gsm
        {
            public bool isInstalled;
            public bool isEnabled;
            public bool linkIsUp;
            public int linkQuality;
        }

        public class LastSession
        {
            public TimeSpan chargingDuration;
            public DateTime chargingEndedTime;
            public float energyConsumed;
            public ChargingSessionStopReason chargingSessionStopReason;
        }

        public class LoadGuard
        {
            public bool isInstalled;
            public bool isConnected;
            public float buildingTotalPower;
            public float maxCurrentL1;
            public float maxCurrentL2;
            public float maxCurrentL3;
        }

        public class OnlineData
        {
            public EvseState status;
            public ChargingMode mode;
            /// <summary>
            /// Nullable, so a missing session can be sent as null rather than as a number.
            /// </summary>
            public long? sessionId;
            public NumberOfPhases numberOfPhases;
            public int targetCurrent;
            public float phase1Current;
            public PhaseUsed phaseUsed;
            public float power;
            public double consumedEnergy;
            public TimeSpan chargingDuration;
            public DateTime plannedDepartureTime;
            public DepartureTimeMode departureTimeMode;
            public DateTime reserverdTime;
            /// <summary>
            /// Nullable like sessionId; the matching description is kept in a separate string
            /// field.
            /// </summary>
            public EventTypeEnum? faultEventType;
            public string faultEventDescription;
            public TimeSpan totalOperatingTme;
        }

        /// <summary>
        /// Groups the LoadGuard and Cluster blocks, which appear nowhere else in this response.
        /// </summary>
        public class PowerManagement
        {
            public LoadGuard loadGuard;
            public Cluster cluster;
        }

        public class Wifi
        {
            public bool isInstalled;
            public bool isEnabled;
            public bool linkIsUp;
            public int linkQuality;
        }
    }
}
