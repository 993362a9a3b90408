/*
 * Declares the per-connector contract driven by the event thread. It inherits ProcessEvents from
 * IInternalEventSubscriber, exposes the connector's last state, limits and current setpoint, and
 * takes commands for charging, availability, unlocking, current adjustment and limit discovery.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using ChargingMode = Zenvibex.Charging.Common.BE.ChargingMode;

namespace Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic
{
    internal interface IConnectorLogic : IInternalEventSubscriber
    {
        int ConnectorId { get; }
        ConnectorState LastState { get; }
        ChargingLimits ChargingLimits { get; }
        bool HasPermanentCable { get; }
        void CurrentDetected();
        void StartChargingLimitsDiscovery();
        void CancelChargingLimitsDiscovery();
        int LastChargingCurrentSetpoint { get; }
        void StartCharging();
        void StartChargingOnAll();
        void StopCharging();
        bool SetAvailable();
        bool SetUnavailable();
        bool Unlock();
        void UnlockLid();
        void TripRCD();
        /// <summary>
        /// Takes the same meter and meter-service pair that IChargingLimitsWorkflow.Initialize
        /// takes.
        /// </summary>
        void Initialize(IEnergyMeter energyMeter, IEnergyMeterService energyMeterService);
        void ConnectorMaxOutputReceived(ConnectorMaxOutputInternalEvent connectorMaxOutput);
        void AdjustCurrentFromPower();
        void ChargingModeChanged(ChargingMode chargingMode);
        void ReloadSetting(ChangedSetting changedSetting);
        void DecreaseMaxCurrent(bool value);
        void SetCurrentDueToModbusComm(bool value);
        void MeasureMaxCurrent(int maxCurrentLimit);
    }
}
