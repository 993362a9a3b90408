/*
 * Contract for the energy meter of a charging session. StartSession takes the session id,
 * connector, starting meter value and optional planned energy. Energy, duration and current limits
 * and the backend transaction id can be set, and samples, voltages and session maxima can be read
 * or measurements sent before StopSession. The service is IDisposable.
 */
using System;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public interface IEnergyMeterService : IDisposable
    {
        public TimeSpan MeasurementInterval { get; }

        public bool IsVehicleResponsive { get; }

        EnergyMeterSample GetSample();
        Phase3TotalUL GetStartMeterValue();
        float GetMaxSessionPower();
        float GetMaxSessionCurrent();
        void ReportWhenConsumptionDetected();
        void SendMeasurements();
        void ReadAndSendMeasurements();
        void SetBackendTransactionId(int backendTransactionId);
        void SetEnergyLimitKWh(float maxEnergyConsumption);
        void SetDurationLimit(TimeSpan durationLimit);
        void SetCurrentLimit(float current);
        void StartSession(long chargingSessionId, int connectorId, Phase3TotalUL meterValueAtStart, float? plannedEnergy);
        void StopSession();
        Phase3 GetVoltages();
    }
}
