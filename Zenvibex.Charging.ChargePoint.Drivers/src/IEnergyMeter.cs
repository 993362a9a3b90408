/*
 * Declares an energy meter driver whose readings each come paired with a DataQuality grade, so
 * callers check the grade before trusting the value. It also sets its address from an EVSE id,
 * polls internal events, saves the meter value, resets softly or hard, and is disposable.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface IEnergyMeter : IDriver, IDisposable
    {
        MeterType MeterType { get; }

        string GetSerialNumber();

        bool SetMeterAddress(int evseId);

        (float, DataQuality) GetFrequency();

        (Phase3, DataQuality) GetVoltage();

        (Phase3N, DataQuality) GetCurrent();

        (Phase3Total, DataQuality) GetPowerFactor();

        (Phase3Total, DataQuality) GetActivePower();

        (Phase3TotalUL, DataQuality) GetMeterValue();
        
        InternalEvent PollEvent();

        /// <summary>
        /// Passing true asks for the save even when it would otherwise be skipped.
        /// </summary>
        bool SaveMeterValue(bool force);

        bool SoftReset();

        bool HardReset();
    }
}
