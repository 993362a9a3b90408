/*
 * Names the station event types by their ids in the event type table, so code records or matches
 * events by these numbers. Every member has an explicit value, so reordering or adding members
 * leaves the numbers alone, but a renumbered value no longer matches its stored row.
 */
namespace Zenvibex.Charging.Common.BE
{
    /// <summary>
    /// Station event types. Each value is the eventTypeId of its row in the eventType table, so
    /// values must not change.
    /// </summary>
    public enum EventTypeEnum
    {
        /// <summary>
        /// The first block runs upward from 1 to 91 in declaration order, apart from the step from
        /// 41 to 44.
        /// </summary>
        AUTHENTICATION_FAILED = 1,
        AuthorisationResultFromBackend = 2,
        AuthorizationFailed = 3,
        AuthorizationSucceeded = 4,
        Available = 5,
        BETAFW_DownloadFailed = 6,
        BETAFW_DownloadStart = 7,
        BETAFW_InstallFailed = 8,
        BETAFW_InstallSuccess = 9,
        CableAccepted = 10,
        CentralSystemConnectionEstablished = 11,
        CentralSystemConnectionLost = 12,
        Charging = 13,
        ChargingAuthorise = 14,
        ClearCache = 15,
        ClearCacheAccepted = 16,
        ClearCacheRejected = 17,
        Cm300ComputerReboot = 18,
        Cm300ComputerSoftResetRequest = 19,
        CommunicationFault = 20,
        ComputerRebootSkipped = 21,
        ConfigurationSetAccepted = 22,
        ConfigurationSetRejected = 23,
        ConfigurationSetRequest = 24,
        ContactorCommEx_Sc_fCE = 25,
        DatabaseError = 26,
        DiagnosticLogFileUploadFailure = 27,
        DiagnosticLogFileUploaded = 28,
        DiagnosticsFileUploadFailed = 29,
        DiodeFailtureSc_fCP_DF = 30,
        ETHPAY_CONNECTION_FAILURE = 31,
        ETHPAY_CONNECTION_OTHERERROR = 32,
        ETHPAY_CONNECTION_RESET = 33,
        ETHPAY_RESPONSE_NEG = 34,
        EVSE_Err_LP = 35,
        EnergyMeterError = 36,
        Erroroverres = 37,
        Faulted = 38,
        Feed_fal_SK = 39,
        Finishing = 40,
        FirmwareDownloadFailed = 41,
        /// <summary>
        /// 42 is declared in the second block, and no member uses 43.
        /// </summary>
        FirmwareUpdateRequest = 44,
        FlashFull = 45,
        GeneralNotice = 46,
        GetDiagnosticsRequest = 47,
        HeaterUsageStarted = 48,
        HeaterUsageStopped = 49,
        IdentificationAccepted = 50,
        Informational = 51,
        InterfaceState = 52,
        LiveDiagnosticsOff = 53,
        LiveDiagnosticsOn = 54,
        LockError1 = 55,
        LockError2 = 56,
        Maintenance = 57,
        MaxAuthorizeLimitReached = 58,
        MaxEventLimitReached = 59,
        MidMeterError = 60,
        NoVoltageCheck = 61,
        OCPP_CONNECTION_FAILURE = 62,
        Occupied = 63,
        OtherError = 64,
        PlugIn = 65,
        PlugPlaced = 66,
        Preparing = 67,
        ProposedDepartureTime = 68,
        RemoteStartTransactionAccepted = 69,
        RemoteStartTransactionRejected = 70,
        RemoteStartTransactionRequest = 71,
        RemoteStopTransactionAccepted = 72,
        RemoteStopTransactionRejected = 73,
        RemoteStopTransactionRequest = 74,
        ReserveNowStopLocally = 75,
        Reserved = 76,
        Sc_fPPGEx = 77,
        StageNotificationOn = 78,
        SuspendedEV = 79,
        SuspendedEVSE = 80,
        SystemNotification = 81,
        TransactionStopped = 82,
        USER_CARD_SWIPED = 83,
        Unavailable = 84,
        UnlockConnectorAccepted = 85,
        UnlockConnectorFailed = 86,
        UnlockConnectorRequest = 87,
        Unplugged = 88,
        VehicleCableNotDisconnected = 89,
        VehicleConnected = 90,
        WaitingForPlugging = 91,

        // Ids the database upgrades insert or change (DB title in the comment).
        OvercurrentProtectionOvercurrentDetected = 42, // SWOvercurrentProtection
        /// <summary>
        /// From here the ids jump to 155 and run to 170, with no members for 158 to 162; a new
        /// member must take an id that the table holds.
        /// </summary>
        ReserveNowStart = 155, // ConnectorReservationStarted
        ResidualCurrentDeviceFaultSc_fRCD = 156, // LeakageDeviceTestFailed
        LeakageUCAC_4 = 157, // LeakageDetected
        RCDResidualCurrentDevice = 163, // LeakageDetectionError
        /// <summary>
        /// The trailing comments give the table's title where it differs from the member name, so a
        /// search by title has to go through these comments.
        /// </summary>
        DoorOpen = 164, // DoorOpen
        DoorClosed = 165, // DoorClosed
        EVSEErrorCb_fCP_SC = 166, // CpVoltageOutOfRange
        GroundingFailSc_fCP_GF = 167, // CpLineGroundingFault
        LeakageTestSuccessful = 168, // BenderTestSucceeded
        PhaseLost = 169, // PowerSupplyPhaseLostDuringCharging
        /// <summary>
        /// 170 is the highest id any member uses.
        /// </summary>
        PhaseRegained = 170, // PowerSupplyPhaseRegained
    }
}
