/*
 * Flattens a power management connector status into a web-facing record. The record holds the
 * connector's identity, the vehicle's current limits, current and power per phase, session targets
 * and an online flag. FromModel copies each field one to one, except the online flag, which it
 * derives from the last update time and the configured status send interval.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.ChargePoint.Settings;
using System;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    internal class connector
    {
        public string serialNumber;
        public int connectorId;
        public PhaseUsed phaseUsedByVehicle;
        public double vehicleMinCurrentA;
        public double vehicleMaxCurrentA;

        public ConnectorState state;

        public double currentL1;
        public double currentL2;
        public double currentL3;

        public double powerL1;
        public double powerL2;
        public double powerL3;

        public DateTime arrival;
        public DateTime plannedDeparture;
        public double requiredCharge;
        public double requiredEnergy;
        public double target;
        /// <summary>
        /// Takes the model's LocalTarget, while target takes the model's Target.
        /// </summary>
        public int currentSetpoint;
        public DateTime lastUpdate;
        public ConnectionStatus connectionStatus;

        public enum ConnectionStatus
        {
            Online = 0,
            Offline = 1
        }

        /// <summary>
        /// Reads the settings provider on each call, so a changed status send interval applies to
        /// the next conversion.
        /// </summary>
        public static connector FromModel(ConnectorStatus value)
        {
            var utcNow = DateTime.UtcNow;

            var statIntervalPms = ChargePointSettingsProvider.Settings.PowerManagement.StatusSendInterval;

            // A connector is online when its last update is no older than two status send
            // intervals before UTC now. For example, with a 10 s interval at 12:00:30, an update
            // at 12:00:10 counts as online and one at 12:00:09 counts as offline.
            bool isOnline = ((value.LastUpdate) >= (utcNow - statIntervalPms - statIntervalPms));

            return new connector
            {
                serialNumber = value.ConnectorIdentity.Identity,
                connectorId = value.ConnectorIdentity.ConnectorId,
                phaseUsedByVehicle = value.Phase,
                vehicleMinCurrentA = value.VehicleMinCurrentA,
                vehicleMaxCurrentA = value.VehicleMaxCurrentA,
                state = value.State,
                currentL1 = value.Current.L1,
                currentL2 = value.Current.L2,
                currentL3 = value.Current.L3,
                powerL1 = value.Power.L1,
                powerL2 = value.Power.L2,
                powerL3 = value.Power.L3,
                arrival = value.Arrival,
                plannedDeparture = value.PlannedDeparture,
                requiredCharge = value.RequiredCharge,
                requiredEnergy = value.RequiredEnergy,
                target = value.Target,
                currentSetpoint = value.LocalTarget,
                lastUpdate = value.LastUpdate,
                connectionStatus = isOnline ? ConnectionStatus.Online : ConnectionStatus.Offline
            };
        }
    }
}
