using System;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.InternalEvents
{
    /// <summary>
    /// Tells the event thread to stop; the reason decides what happens after the stop.
    /// </summary>
    public class ChargePointStoppingInternalEvent : InternalEvent
    {
        public ChargePointStopReason Reason { get; }

        public ChargePointStoppingInternalEvent(ChargePointStopReason reason)
        {
            Reason = reason;
        }
    }

    /// <summary>
    /// Asks the event thread to stop all sessions first and then stop with the given reason.
    /// </summary>
    public class ChargePointRebootRequestedInternalEvent : InternalEvent
    {
        public ChargePointStopReason Reason { get; }

        public ChargePointRebootRequestedInternalEvent(ChargePointStopReason reason)
        {
            Reason = reason;
        }
    }

    public class ChargePointSettingsReloadInternalEvent : InternalEvent
    {
        public ChangedSetting ChangedSetting { get; }

        public ChargePointSettingsReloadInternalEvent(ChangedSetting changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }

    /// <summary>
    /// Sets (Enable) or clears a charge point fault flag.
    /// </summary>
    public class FaultInternalEvent : InternalEvent
    {
        public FaultFlags Flag { get; }
        public bool Enable { get; }

        public FaultInternalEvent(FaultFlags flag, bool enable)
        {
            Flag = flag;
            Enable = enable;
        }
    }

    /// <summary>
    /// Sets (Enable) or clears a fault flag of one EVSE.
    /// </summary>
    public class EvseFaultInternalEvent : InternalEvent
    {
        public int EvseId { get; }
        public EvseFaultFlags Flag { get; }
        public bool Enable { get; }

        public EvseFaultInternalEvent(int evseId, EvseFaultFlags flag, bool enable)
        {
            EvseId = evseId;
            Flag = flag;
            Enable = enable;
        }
    }

    public class ServiceButtonPressedInternalEvent : InternalEvent
    {
    }

    public class FirmwareInstallationInternalEvent : InternalEvent
    {
        public bool IsInstalling { get; }

        public FirmwareInstallationInternalEvent(bool isInstalling)
        {
            IsInstalling = isInstalling;
        }
    }

    public class SwitchPMServiceInternalEvent : InternalEvent
    {
    }

    public class SwitchWifiEnabledInternalEvent : InternalEvent
    {
    }

    /// <summary>
    /// Raised when Modbus requests start or stop arriving.
    /// </summary>
    public class ModbusCommunicationStateEvent : InternalEvent
    {
    }

    /// <summary>
    /// Value true switches every connector to the decreased maximum current, false back.
    /// </summary>
    public class DecreasePowerInternalEvent : InternalEvent
    {
        public bool Value { get; }

        public DecreasePowerInternalEvent(bool value)
        {
            Value = value;
        }
    }

    public class TimerSpecification
    {
        public TimerType Type { get; set; }
        public string Description { get; set; }
        public TimeSpan DueTime { get; set; }
        /// <summary>
        /// Zero rings once.
        /// </summary>
        public TimeSpan Period { get; set; }
        public bool RemoveTimerAfterRing { get; set; }
        /// <summary>
        /// Rings aligned to whole multiples of the period.
        /// </summary>
        public bool IsAligned { get; set; }
    }

    public class TimerRingInternalEvent : InternalEvent
    {
        public int TimerId { get; }
        public TimerSpecification TimerSpecification { get; }

        public TimerRingInternalEvent(int timerId, TimerSpecification timerSpecification)
        {
            TimerId = timerId;
            TimerSpecification = timerSpecification;
        }
    }

    /// <summary>
    /// Carries the central system's answer to a StartTransaction for a local session.
    /// </summary>
    public class TransactionStartedResponseInternalEvent : InternalEvent
    {
        public long ChargingSessionId { get; set; }
        public int ConnectorId { get; set; }
        public object Response { get; set; }
    }
}
