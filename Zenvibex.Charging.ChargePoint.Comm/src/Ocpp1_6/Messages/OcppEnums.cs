/*
 * Closed value sets used by the OCPP 1.6 message classes, each written under its member name
 * unless an attribute gives another spelling. The adapter moves these values to and from the
 * service core's enums through Map, which calls Enum.Parse on ToString. ToString yields the C#
 * member name, not the [XmlEnum] or [EnumMember] spelling, so Map matches the core's enums on C#
 * names. A message field of one of these types that is never assigned holds 0, the first member
 * listed, and is sent as that member.
 */
namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    // OCPP 1.6 wire enumerations. A member whose C# name differs from the OCPP spelling carries
    // that spelling for both encodings: [XmlEnum] for SOAP, [EnumMember] for the JSON StringEnumConverter.

    public enum RegistrationStatus
    {
        Accepted,
        Pending,
        Rejected
    }

    /// <summary>
    /// SendLocalList maps the status of each entry's IdTagInfo to the core's AuthorizationStatus by
    /// this member name, so every name sent here needs a same-named core member.
    /// </summary>
    public enum AuthorizationStatus
    {
        Accepted,
        Blocked,
        Expired,
        Invalid,
        ConcurrentTx
    }

    /// <summary>
    /// DataTransfer maps the core's result status into this set by name and returns the core's Data
    /// beside it unchanged.
    /// </summary>
    public enum DataTransferStatus
    {
        Accepted,
        Rejected,
        UnknownMessageId,
        UnknownVendorId
    }

    public enum ChargePointStatus
    {
        Available,
        Preparing,
        Charging,
        SuspendedEVSE,
        SuspendedEV,
        Finishing,
        Reserved,
        Unavailable,
        Faulted
    }

    public enum ChargePointErrorCode
    {
        ConnectorLockFailure,
        EVCommunicationError,
        GroundFailure,
        HighTemperature,
        InternalError,
        LocalListConflict,
        NoError,
        OtherError,
        OverCurrentFailure,
        OverVoltage,
        PowerMeterFailure,
        PowerSwitchFailure,
        ReaderFailure,
        ResetFailure,
        UnderVoltage,
        WeakSignal
    }

    public enum Reason
    {
        EmergencyStop,
        EVDisconnected,
        HardReset,
        Local,
        Other,
        PowerLoss,
        Reboot,
        Remote,
        SoftReset,
        UnlockCommand,
        DeAuthorized
    }

    /// <summary>
    /// ToString on a dotted member gives its C# name, for example EnergyActiveImportRegister, so
    /// name-based mapping sees that name while both serializers write
    /// Energy.Active.Import.Register.
    /// </summary>
    public enum Measurand
    {
        [XmlEnum("Energy.Active.Export.Register"), EnumMember(Value = "Energy.Active.Export.Register")] EnergyActiveExportRegister,
        [XmlEnum("Energy.Active.Import.Register"), EnumMember(Value = "Energy.Active.Import.Register")] EnergyActiveImportRegister,
        [XmlEnum("Energy.Reactive.Export.Register"), EnumMember(Value = "Energy.Reactive.Export.Register")] EnergyReactiveExportRegister,
        [XmlEnum("Energy.Reactive.Import.Register"), EnumMember(Value = "Energy.Reactive.Import.Register")] EnergyReactiveImportRegister,
        [XmlEnum("Energy.Active.Export.Interval"), EnumMember(Value = "Energy.Active.Export.Interval")] EnergyActiveExportInterval,
        [XmlEnum("Energy.Active.Import.Interval"), EnumMember(Value = "Energy.Active.Import.Interval")] EnergyActiveImportInterval,
        [XmlEnum("Energy.Reactive.Export.Interval"), EnumMember(Value = "Energy.Reactive.Export.Interval")] EnergyReactiveExportInterval,
        [XmlEnum("Energy.Reactive.Import.Interval"), EnumMember(Value = "Energy.Reactive.Import.Interval")] EnergyReactiveImportInterval,
        [XmlEnum("Power.Active.Export"), EnumMember(Value = "Power.Active.Export")] PowerActiveExport,
        [XmlEnum("Power.Active.Import"), EnumMember(Value = "Power.Active.Import")] PowerActiveImport,
        [XmlEnum("Power.Offered"), EnumMember(Value = "Power.Offered")] PowerOffered,
        [XmlEnum("Power.Reactive.Export"), EnumMember(Value = "Power.Reactive.Export")] PowerReactiveExport,
        [XmlEnum("Power.Reactive.Import"), EnumMember(Value = "Power.Reactive.Import")] PowerReactiveImport,
        [XmlEnum("Power.Factor"), EnumMember(Value = "Power.Factor")] PowerFactor,
        [XmlEnum("Current.Import"), EnumMember(Value = "Current.Import")] CurrentImport,
        [XmlEnum("Current.Export"), EnumMember(Value = "Current.Export")] CurrentExport,
        [XmlEnum("Current.Offered"), EnumMember(Value = "Current.Offered")] CurrentOffered,
        /// <summary>
        /// Voltage, Frequency, Temperature, SoC and RPM already match their wire text, so they need
        /// no attribute.
        /// </summary>
        Voltage,
        Frequency,
        Temperature,
        SoC,
        RPM
    }

    public enum Phase
    {
        L1,
        L2,
        L3,
        N,
        /// <summary>
        /// A hyphen cannot appear in a C# identifier, so the six line-pair members drop it and get
        /// it back through the attributes; for example, L1N travels as L1-N.
        /// </summary>
        [XmlEnum("L1-N"), EnumMember(Value = "L1-N")] L1N,
        [XmlEnum("L2-N"), EnumMember(Value = "L2-N")] L2N,
        [XmlEnum("L3-N"), EnumMember(Value = "L3-N")] L3N,
        [XmlEnum("L1-L2"), EnumMember(Value = "L1-L2")] L1L2,
        [XmlEnum("L2-L3"), EnumMember(Value = "L2-L3")] L2L3,
        [XmlEnum("L3-L1"), EnumMember(Value = "L3-L1")] L3L1
    }

    public enum Location
    {
        Body,
        Cable,
        EV,
        Inlet,
        Outlet,
        Plug,
        Upstream
    }

    public enum UnitOfMeasure
    {
        Wh,
        kWh,
        varh,
        kvarh,
        W,
        /// <summary>
        /// KW is the only member here whose C# name differs from its wire text, which is kW, so it
        /// is the only one with attributes. Its ToString is still KW.
        /// </summary>
        [XmlEnum("kW"), EnumMember(Value = "kW")] KW,
        VA,
        kVA,
        var,
        kvar,
        A,
        V,
        K,
        Celsius,
        Fahrenheit,
        Percent
    }

    /// <summary>
    /// Other and Trigger have no dot in their wire text, so only they go without attributes.
    /// </summary>
    public enum ReadingContext
    {
        [XmlEnum("Interruption.Begin"), EnumMember(Value = "Interruption.Begin")] InterruptionBegin,
        [XmlEnum("Interruption.End"), EnumMember(Value = "Interruption.End")] InterruptionEnd,
        Other,
        [XmlEnum("Sample.Clock"), EnumMember(Value = "Sample.Clock")] SampleClock,
        [XmlEnum("Sample.Periodic"), EnumMember(Value = "Sample.Periodic")] SamplePeriodic,
        [XmlEnum("Transaction.Begin"), EnumMember(Value = "Transaction.Begin")] TransactionBegin,
        [XmlEnum("Transaction.End"), EnumMember(Value = "Transaction.End")] TransactionEnd,
        Trigger
    }

    public enum ValueFormat
    {
        Raw,
        SignedData
    }

    public enum DiagnosticsStatus
    {
        Idle,
        Uploaded,
        UploadFailed,
        Uploading
    }

    public enum FirmwareStatus
    {
        Downloaded,
        DownloadFailed,
        Downloading,
        Idle,
        InstallationFailed,
        Installing,
        Installed
    }

    /// <summary>
    /// ChangeAvailability does not map this enum by name. It tests for Operative, so any other
    /// value becomes the core's Inoperative.
    /// </summary>
    public enum AvailabilityType
    {
        Inoperative,
        Operative
    }

    public enum AvailabilityStatus
    {
        Accepted,
        Rejected,
        Scheduled
    }

    public enum CancelReservationStatus
    {
        Accepted,
        Rejected
    }

    /// <summary>
    /// The charging-profile conversions and ClearChargingProfile map this enum,
    /// ChargingProfileKindType and RecurrencyKindType to the common charging-profile enums by
    /// member name.
    /// </summary>
    public enum ChargingProfilePurposeType
    {
        ChargePointMaxProfile,
        TxDefaultProfile,
        TxProfile
    }

    public enum ChargingProfileKindType
    {
        Absolute,
        Recurring,
        Relative
    }

    public enum RecurrencyKindType
    {
        Daily,
        Weekly
    }

    /// <summary>
    /// W is the zero value, so GetCompositeScheduleRequest keeps the unit nullable. Null means no
    /// unit was sent, and the adapter then asks the core for A, not W.
    /// </summary>
    public enum ChargingRateUnitType
    {
        W,
        A
    }

    /// <summary>
    /// The core's InvalidSchedule has no member here, so SetChargingProfile sends it as Rejected
    /// and maps every other status by name.
    /// </summary>
    public enum ChargingProfileStatus
    {
        Accepted,
        Rejected,
        NotSupported
    }

    public enum ClearCacheStatus
    {
        Accepted,
        Rejected
    }

    public enum ClearChargingProfileStatus
    {
        Accepted,
        Unknown
    }

    /// <summary>
    /// ChangeConfiguration chooses among these members with an explicit switch, so any core status
    /// other than Accepted, RebootRequired or NotSupported arrives as Rejected instead of going
    /// through Map.
    /// </summary>
    public enum ConfigurationStatus
    {
        Accepted,
        Rejected,
        RebootRequired,
        NotSupported
    }

    public enum GetCompositeScheduleStatus
    {
        Accepted,
        Rejected
    }

    /// <summary>
    /// TriggerMessage maps requestedMessage to the core's trigger enum by this member name.
    /// </summary>
    public enum MessageTrigger
    {
        BootNotification,
        DiagnosticsStatusNotification,
        FirmwareStatusNotification,
        Heartbeat,
        MeterValues,
        StatusNotification
    }

    public enum RemoteStartStopStatus
    {
        Accepted,
        Rejected
    }

    /// <summary>
    /// The core's Invalid status has no match here, so ReserveNow sends it as Rejected.
    /// </summary>
    public enum ReservationStatus
    {
        Accepted,
        Faulted,
        Occupied,
        Rejected,
        Unavailable
    }

    public enum ResetStatus
    {
        Accepted,
        Rejected
    }

    /// <summary>
    /// Reset maps the requested type to the core's ResetType by name, and the core's answer back to
    /// ResetStatus the same way.
    /// </summary>
    public enum ResetType
    {
        Hard,
        Soft
    }

    public enum TriggerMessageStatus
    {
        Accepted,
        Rejected,
        NotImplemented
    }

    public enum UnlockStatus
    {
        Unlocked,
        UnlockFailed,
        NotSupported
    }

    /// <summary>
    /// Each status the core returns from SendLocalList needs a member of the same name here for Map
    /// to find it.
    /// </summary>
    public enum UpdateStatus
    {
        Accepted,
        Failed,
        NotSupported,
        VersionMismatch
    }

    /// <summary>
    /// SendLocalList maps updateType to the core's UpdateType by name. With Full and no list in the
    /// request, the core receives an empty list.
    /// </summary>
    public enum UpdateType
    {
        Differential,
        Full
    }
}
