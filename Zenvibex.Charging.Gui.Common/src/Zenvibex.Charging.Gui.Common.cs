using Zenvibex.Charging.Common.BE;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zenvibex.Charging.Gui.Common
{
    public class Acknowledgement
    {
        /// <summary>
        /// The initializer is always overwritten, because the only constructor assigns the field.
        /// </summary>
        public bool WasAccepted = true;

        public Acknowledgement(bool wasAccepted)
        {
            WasAccepted = wasAccepted;
        }
    }

    public class AppGoodbye : UiMessage
    {
        public readonly AppId AppId;

        public AppGoodbye(AppId appId)
        {
            AppId = appId;
        }
    }

    public class AppStateChange : UiMessage
    {
        public AppId AppId;
        public string StateName;
        public UiLevel Level;
        /// <summary>
        /// Sent with its type name, so the receiver gets the GuiTriggerData subclass that was sent.
        /// </summary>
        [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
        public GuiTriggerData Data;
        /// <summary>
        /// Full charger snapshot delivered together with the state change, so the receiver does not
        /// need to query it separately.
        /// </summary>
        public ChargerData State;
    }

    public class CloseLevel : UiMessage
    {
        public AppId AppId;
        /// <summary>
        /// Closes a popup unless the sender sets another level.
        /// </summary>
        public UiLevel LevelToClose = UiLevel.Popup;
    }

    #region Gui Trigger Data

    #region base

    public class GuiTriggerData
    {
    }

    public class AuthGuiTriggerData : GuiTriggerData
    {
        public ChargingAuthorizationStatus AuthorizationResult;

        public AuthGuiTriggerData(ChargingAuthorizationStatus authorizationResult)
        {
            AuthorizationResult = authorizationResult;
        }
    }

    public class EvseGuiTriggerData : GuiTriggerData
    {
        /// <summary>
        /// EvseId follows the same convention for every event that carries one.
        /// </summary>
        public int EvseId;   // -1 is on charger level, 0 is not determined, aka either

        public EvseGuiTriggerData(int evseId)
        {
            EvseId = evseId;
        }
    }

    #endregion  base

    public class ServiceWindowGuiTriggerData : GuiTriggerData
    {
        public int Page;

        public ServiceWindowGuiTriggerData(int page)
        {
            Page = page;
        }
    }

    /// <summary>
    /// Both members are left at their enum defaults unless the sender sets them.
    /// </summary>
    public class ErrorGuiTriggerData : GuiTriggerData
    {
        public FaultFlags FaultFlags;
        public ConnectorFault Fault;
    }

    public class PaymentConnectorData : GuiTriggerData
    {
        public string ChargerCode;
        public string ConnectorCode;
        /// <summary>
        /// Joins the two codes with a hyphen, so charger "A1" and connector "2" give "A1-2". A null
        /// code is concatenated as an empty string.
        /// </summary>
        public string PaymentCode => ChargerCode + "-" + ConnectorCode;

        public PaymentConnectorData(string chargerCode, string connectorCode)
        {
            ChargerCode = chargerCode;
            ConnectorCode = connectorCode;
        }
    }

    public class PaymentErrorData : PaymentConnectorData
    {
        public PaymentError Error;

        /// <summary>
        /// Both codes are optional, so an error can be reported before any connector has been
        /// identified.
        /// </summary>
        public PaymentErrorData(PaymentError error, string chargerCode = "", string connectorCode = "") 
            : base(chargerCode, connectorCode)
        {
            Error = error;
        }
    }

    #endregion Data

    #region Events

    public class GuiTriggerEvent
    {
        public GuiTrigger GuiTrigger;
        [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
        public GuiTriggerData Data;
        public bool IsInternal;

        /// <summary>
        /// The parameterless constructor marks the event as internal and leaves GuiTrigger at its
        /// default, the first member, GoToSubstate.
        /// </summary>
        public GuiTriggerEvent()
        {
            IsInternal = true;
        }

        /// <summary>
        /// A trigger without data is marked as not internal. Giving the same trigger with data
        /// through the constructor below marks it internal instead, so the choice of constructor
        /// decides IsInternal.
        /// </summary>
        public GuiTriggerEvent(GuiTrigger guiTrigger)
        {
            GuiTrigger = guiTrigger;
            IsInternal = false;
        }

        public GuiTriggerEvent(GuiTrigger guiTrigger, GuiTriggerData data)
        {
            GuiTrigger = guiTrigger;
            Data = data;
            IsInternal = true;
        }
    }

    /// <summary>
    /// Base for events raised by user actions on the display. The constructor always sets
    /// IsInternal to false, whether or not data is given.
    /// </summary>
    public class UserInterfaceEvent : GuiTriggerEvent
    {
        /// <summary>
        /// Protected, so a user interface event can only be created through a subclass that fixes
        /// its trigger.
        /// </summary>
        protected UserInterfaceEvent(GuiTrigger guiTrigger, GuiTriggerData data = null)
        {
            GuiTrigger = guiTrigger;
            Data = data;
            IsInternal = false;
        }
    }

    public class SetChargingModeUiEvent : UserInterfaceEvent
    {
        public readonly int EvseId;
        public readonly ChargingMode ChargingMode;
        public readonly string CallerScreen;

        /// <summary>
        /// Passes no trigger data, so Data stays null and the payload travels in the readonly
        /// fields of this class.
        /// </summary>
        public SetChargingModeUiEvent(int evseId, ChargingMode chargingMode, string callerScreen) 
            : base(GuiTrigger.SetChargingModeAction)
        {
            EvseId = evseId;
            ChargingMode = chargingMode;
            CallerScreen = callerScreen;
        }
    }

    public class SetDepartureTimeUiEvent : UserInterfaceEvent
    {
        public readonly int EvseId;
        public readonly TimeSpan LocalTimeOfDay;
        public readonly bool IsProposed;

        /// <summary>
        /// LocalTimeOfDay holds only a time of day, such as 07:30, with no date. Turning it into a
        /// departure DateTime is left to whoever handles the event.
        /// </summary>
        public SetDepartureTimeUiEvent(int evseId, TimeSpan localTimeOfDay, bool isProposed) 
            : base(GuiTrigger.SetDepartureTimeAction)
        {
            EvseId = evseId;
            LocalTimeOfDay = localTimeOfDay;
            IsProposed = isProposed;
        }
    }

    public class StopChargingUiEvent : UserInterfaceEvent
    {
        public readonly int EvseId;

        public StopChargingUiEvent(int evseId) : base(GuiTrigger.StopChargingAction)
        {
            EvseId = evseId;
        }
    }

    public class ResetUiEvent : UserInterfaceEvent
    {
        public bool FactoryReset;

        public ResetUiEvent(bool factoryReset) : base(GuiTrigger.ResetCharger)
        {
            FactoryReset = factoryReset;
        }
    }

    public class UserClosedPaymentUiEvent : UserInterfaceEvent
    {
        public UserClosedPaymentUiEvent() : base(GuiTrigger.UserClosedPaymentUi)
        {
        }
    }

    #endregion Events

    public class PaymentPreauthorizationRequest
    {
        public string ChargerCode;
        public string ConnectorCode;
        /// <summary>
        /// This value is copied from IsAcCharger in the connector check response.
        /// </summary>
        public bool IsAcCharger;
    }

    #region Messages

    /// <summary>
    /// Holds the same fields as ChargerData. A field added to one type has to be added to the other
    /// to keep the two in step.
    /// </summary>
    public class ChargerDataNotification
    {
        public CentralSystemData CentralSystem;
        public PowerManagementData PowerManagement;
        public FaultFlags FaultFlags;
        public PfcData Pfc;
        /// <summary>
        /// Keyed by the integer EVSE id. The field is not initialized here, so it is null until the
        /// sender assigns it.
        /// </summary>
        public Dictionary<int, EvseData> Evses;
    }

    public class SystemInformationScreenRequest
    {
        /// <summary>
        /// The requested system information page. It is sent with this request and answered with a
        /// SystemInformationScreenResponse.
        /// </summary>
        public int Page;
    }

    public class SystemInfoCommunication
    {
        public bool EthernetConnected;
        public string EthernetIp;
        public string EthernetMac;

        public bool WifiConnected;
        public string WifiIp;
        public string WifiName;
        public string WifiMac;
        public string WifiStrength;

        public bool GsmConnected;
        public string GsmIp;
        public string GsmOperator;
        public string GsmStrength;

        public bool CentralSystemConnected;
        public string CentralSystemCommunicationType;
    }

    public class SystemInfoPower
    {
        public bool ClusterConnected;

        /// <summary>
        /// The per-connector fields cover exactly two connectors. A third connector would need new
        /// fields.
        /// </summary>
        public int MaxCurrentConn1;
        public int MaxCurrentConn2;
        public float MaxChargingCurrentConn1;
        public float MaxChargingCurrentConn2;
        /// <summary>
        /// The line voltages are stored separately for each of the three phases.
        /// </summary>
        public float L1U;
        public float L2U;
        public float L3U;
    }

    public class SystemInfoAbout
    {
        public string Model;
        public string Serial;
        public string SWVersion;
        public string HWVersion;
    }

    /// <summary>
    /// Each section can be left null by the sender, so a reader should check a section before using
    /// it.
    /// </summary>
    public class SystemInformationScreenResponse
    {
        public SystemInfoCommunication Communication;
        public SystemInfoPower Power;
        public SystemInfoAbout About;
    }

    /// <summary>
    /// The PIN is carried as a string, so leading zeros are preserved.
    /// </summary>
    public class PinEnteredRequest
    {
        public string Pin;
    }

    #endregion Messages

    #region ChargerData

    public class ChargerData
    {
        public CentralSystemData CentralSystem;
        public PowerManagementData PowerManagement;
        public FaultFlags FaultFlags;
        public PfcData Pfc;
        /// <summary>
        /// Same layout as ChargerDataNotification, and likewise null until assigned.
        /// </summary>
        public Dictionary<int, EvseData> Evses;
    }

    public class CentralSystemData
    {
        public bool Connected;
    }

    public class PowerManagementData
    {
        public bool Connected;
    }

    public class PfcData
    {
        /// <summary>
        /// Unlike EvseData.DepartureLocal, the departure here is nullable, because null stands for
        /// the whole-day case described below.
        /// </summary>
        public AuthorizationType AuthorisationType;

        /// <summary>
        /// The departure of the car is guaranteed at the time below. 
        /// null means the charging time is 24 hours, that is, the car is there all day.
        /// "Start charging" is not technically departure, but car services and car insurance may equate it to that; 
        /// that's why we model it the same way as in the OCPP CS: departure time.
        /// </summary>
        public DateTime? DepartureLocal;
    }

    public class EvseData
    {
        public ChargingMode ChargingMode;

        /// <summary>
        /// The departure of the car is guaranteed at the time below. This field is always present.
        /// "Start charging" is not technically departure, but car services and car insurance may equate it to that; 
        /// that's why we model it the same way as in the OCPP CS: departure time.
        /// </summary>
        public DateTime DepartureLocal;

        public EvseState EvseState;
        public ConnectorFault ConnectorFault;
        public EvseFaultFlags FaultFlags;
        public bool IsCableInCharger;

        /// <summary>
        /// today's infrastructure based charging "satellites" can charge the ongoing session up to any target. 
        /// the target with which the current session had been started is given below. this field is only valid if EvseState is Charging, InterruptedByEvse or InterruptedByEv
        /// </summary>
        public float Target;

        /// <summary>
        /// this field stores the power that is being delivered to the car
        /// </summary>
        public float Power;

        /// <summary>
        /// this field stores the maximum power that has been delivered to the car during the current session
        /// </summary>
        public float SessionMax;

        /// <summary>
        /// this field stores the energy that is delivered to the car since the start of the session. this field is cumulative and is only valid in these states: Charging, InterruptedByEvse or InterruptedByEv. Tariff changes do not clear this field; the user is charged for the cumulative sum of the session.
        /// </summary>
        public float Energy;

        /// <summary>
        /// the range that the car has received since the start of the session. this field is cumulative and is only valid in these states: Charging, InterruptedByEvse or InterruptedByEv
        /// </summary>
        public float Range;

        /// <summary>
        /// The starting time of the current session. this field is only valid if EvseState is Charging, InterruptedByEvse or InterruptedByEv
        /// </summary>
        public DateTime StartTime;

        /// <summary>
        /// this field is present only in these states: Idle, Completed, and Intervention. 
        /// In Idle, it indicates that the last session was finished; in Completed, when this session ends; and in Intervention, the end, if the intervention persisted for at least the connector unlock time; 
        /// if an intervention had started and finished in less time than the connector unlock time, the session's end time is not indicated. 
        /// </summary>
        public DateTime? EndTime;

        /// <summary>
        /// Also true in Completed. Target, Energy, Range and StartTime are documented as valid only
        /// in Charging, InterruptedByEvse and InterruptedByEv, so HasSession being true does not
        /// make those fields valid.
        /// </summary>
        public bool HasSession => EvseState == EvseState.Charging || EvseState == EvseState.InterruptedByEvse ||
                                  EvseState == EvseState.InterruptedByEv || EvseState == EvseState.Completed;
    }

    #endregion ChargerData

    /// <summary>
    /// Identifies the sending application in AppStateChange, AppGoodbye and CloseLevel.
    /// </summary>
    public enum AppId
    {
        Presenter,
        Operations,
        ServiceWindow,
        System,
        Shell,
        Gui = Operations
    }

    /// <summary>
    /// Answered with a PaymentConnectorCheckResponse. PaymentError.None in that response means the
    /// connector passed the check.
    /// </summary>
    public class PaymentConnectorCheckRequest
    {
        public string ChargerCode;
        public string ConnectorCode;

        public PaymentConnectorCheckRequest(string chargerCode, string connectorCode)
        {
            ChargerCode = chargerCode;
            ConnectorCode = connectorCode;
        }
    }

    public class PaymentConnectorCheckResponse
    {
        public PaymentError Error;
        public bool IsAcCharger;
    }

    public class UiMessage
    {
    }

    public enum GuiTrigger
    {
        // from ChargingWindowOperation to Ocpp.Core or Dummy for normal internal triggers relating to state change
        GoToSubstate,                            // internal, from Operations (ChargingWindow.Gui), typed by string StateName
        ChargePointRebootRequested,              // internal, typed data is probably needed to describe the reason of the reboot
        ChargePointHasStarted,
        EnterServiceMenu,

        // from ChargingWindowOperation to Ocpp.Core or Dummy for internal notifications and also screen touches (so, ChargingWindowOperation acts as Gui)
        #region  from ChargingWindowOperation to Ocpp.Core or Dummy

        /* these methods are mandatory for all End User Gui implementations and you can activate 
         * the application with the subsequent method calls for each trigger 
         * ALL authorization triggers have WindowOperation as the parent */
        Auth_Idle,
        Auth_WaitingForAuthResponse,                      //= WindowOperation.AuthorisationWaitingForCentralSystem   auth in progress
        Auth_AuthorizationFailed,                         //= WindowOperation.AuthorisationFailed   auth failed
        Auth_AuthorizationAccepted,                       //= WindowOperation.AuthorisationAccepted  auth accepted?
        Auth_CardNotUsedInCharging,                       //= WindowOperation.AuthorisationNotUsedInCharging  // send this trigger if the Gui detects, while the Cb isAccepted, that the card is not used in charging.
        Auth_CardUsedInChargingSwiped,
        Auth_AuthorizationCancelled,                      // public notification of cancelling authorisation
        Auth_ReservedByAnotherUser,                       // special case  of CardUsedInChargingSwiped

        PFC_NoPfc,
        PFC_AuthAccepted,
        PFC_WaitingForCableInCar,
        PFC_WaitingForCarToStart,
        PFC_ChargingStarted,
        PFC_SessionExpired,

        EVSE_Available,
        EVSE_Preparing,
        EVSE_ChargingStarted,
        EVSE_ChargingResumed,
        EVSE_ChargingSuspendedByEvse,
        EVSE_ChargingSuspendedByEv,
        EVSE_ChargingFinishing,
        EVSE_ChargingStopped,

        EVSE_Reserved,
        EVSE_Unavailable,
        EVSE_Faulted,
        EVSE_OK,

        EVSE_RemoteStartChargingAccepted,

        EVSE_ChargingModeChanged,
        EVSE_DepartureTimeChanged,
        EVSE_OvercurrentDetected,

        // Payment triggers
        Payment_Idle,
        Payment_CheckingConnector,
        Payment_PreauthorizationRunning,
        Payment_PreauthWaitingForCenter,
        Payment_Error,
        Payment_CenterRejectedPreauth,
        Payment_WaitingForChargingStartedOnSatellite,
        Payment_ChargingStarted,
        Payment_StartChargingTimeout,
        Payment_PreauthCanceled,
        Payment_PreauthTimedOut,

        // names the event thread (ChargePoint.EventThread) sends for the states above
        RebootRequested = ChargePointRebootRequested,
        REBOOT = ChargePointRebootRequested,
        AuthStarted = Auth_WaitingForAuthResponse,
        AuthRejected = Auth_AuthorizationFailed,
        AuthAccepted = Auth_AuthorizationAccepted,
        AuthRejectedReserved = Auth_ReservedByAnotherUser,
        AuthDeferred = Auth_AuthorizationCancelled,
        NoPfc = PFC_NoPfc,
        WaitingForCableInCar = PFC_WaitingForCableInCar,
        WaitingForCarToStart = PFC_WaitingForCarToStart,
        ChargingStarted = PFC_ChargingStarted,
        Reset = EVSE_Available,
        Connected = EVSE_Preparing,
        Authorised = EVSE_ChargingStarted,
        CableReinserted = EVSE_ChargingResumed,
        ChargeAllowed = EVSE_ChargingSuspendedByEvse,
        ChargingPaused = EVSE_ChargingSuspendedByEv,
        CarFinished = EVSE_ChargingFinishing,
        Stopped = EVSE_ChargingStopped,
        Reserved = EVSE_Reserved,
        Unavailable = EVSE_Unavailable,
        Faulted = EVSE_Faulted,
        FAULT_STATE_CLEARED = EVSE_OK,
        ChargingModeChanged = EVSE_ChargingModeChanged,
        NewDepartureTime = EVSE_DepartureTimeChanged,
        OvercurrentProtection = EVSE_OvercurrentDetected,
        // names the payment service (ChargePoint.Services) sends for the payment states above
        PaymentConnectorCheckRequested = Payment_CheckingConnector,
        PaymentPreauthorizationRunning = Payment_PreauthorizationRunning,
        PaymentPreauthorizationSucceeded = Payment_WaitingForChargingStartedOnSatellite,
        PaymentError = Payment_Error,
        PaymentCreditCardStartChargingSucceeded = Payment_ChargingStarted,
        PaymentCreditCardStartChargingTimedOut = Payment_StartChargingTimeout,
        PaymentCreditCardCancelRequest = Payment_PreauthCanceled,

        // further event thread (ChargePoint.EventThread) triggers
        AuthTimedOut = Payment_PreauthTimedOut + 1,
        AuthAcceptedWhileCharging,
        AuthRejectedWhileCharging,
        AuthChargingPaused,
        AuthSwipeRfidCardUsingTypeAHardware,
        AuthTouchCardUsingTypeATouch,
        CableDisconnectedResetable,
        ChargingModeUpdated,
        DepartureTimeUpdated,
        EvseAuthenticationRequired,
        EvseFaulted,
        EvseUnavailableUnplugCable,
        FAULT_STATE,
        PfcAveragePowerPeak,
        PfcError,

        // triggers of the Operations GUI workflows (ChargePoint.Logic)
        ChargePointStarted = ChargePointHasStarted,
        None = PfcError + 1,
        ApplicationError,
        Authenticate,
        Authenticated,
        AuthenticationFailed,
        AuthenticationRequested,
        AuthenticationServiceError,
        AuthenticationServiceTimeout,
        AuthenticationSkipped,
        AuthenticationStarted,
        AuthenticationTimeout,
        AuthenticationTimeoutExpired,
        AuthorizationAccepted,
        AuthorizationChanged,
        CablePlugged,
        CablePluggedInCar,
        CableUnpluggedFromCar,
        CarConnected,
        CarDisconnected,
        CardNotWorking,
        ChargerCancelSetDeparture,
        ChargerPlugged,
        ChargerRemoteUnplugged,
        ChargerResumed,
        ChargerStopped,
        ChargerStoppedRemotely,
        ChargerSuspendedEv,
        ChargerSuspendedEvse,
        ChargerUnplugged,
        ChargingEnded,
        DetectCable,
        DetectCableCar,
        DetectCar,
        DetectPowerBank,
        DetectSocket,
        DetectStop,
        DetectVentilation,
        EnoughPowerAvailable,
        FinishCleanUp,
        FinishCleanUpUnplugged,
        FinishingStarted,
        KeepAliveUpdate,
        LidOpen,
        PaymentApiSessionCreated,
        PaymentConfirmed,
        PaymentRequested,
        PluggingTimedOut,
        PreparationStarted,
        PrepaymentKeyAccepted,
        PrepaymentKeyPayPalAccepted,
        PrepaymentPaymentAccepted,
        PrepaymentTimedOut,
        Proceed,
        Resume,
        RfidAuthenticationFailed,
        RfidAuthenticationSuccessful,
        RfidAuthorizationInProgress,
        ScreenTimedOut,
        SessionCompleted,
        SmartChargingPluginAuthenticationStarted,
        Start,
        StartAuthorizationSucceeded,
        StartCancelTimer,
        StartCharging,
        StartContractProvisioningSucceeded,
        StartSessionConfirmed,
        StartWebAuthenticationSucceeded,
        Stop,
        StopRequested,
        ToBlockedCard,
        ToFaulted,
        ToInvalidCard,
        ToInvalidWithCar,
        ToNewUserWarning,
        ToPlugged,
        ToPrepaymentPayPal,
        ToSoftWarning,
        UiSelectionChanged,
        UnexpectedAuthenticationEnd,
        UserAuthorized,
        WaitCarConnectionTimeout,

        #endregion  from ChargingWindowOperation to Ocpp.Core or Dummy

        // all triggers with Gui as the parent
        #region all the other triggers send by the Gui, not just ChargingWindowOperation

        // internal to the Gui
        SystemInformation = GuiTriggerConst.NonStateChangingTriggerStart,
        EventThreadWakingUpDisplay,
        SetChargingModeAction,
        SetDepartureTimeAction,
        StopChargingAction,
        WakeUpDisplay = EventThreadWakingUpDisplay,
        ResetScreenSaver = StopChargingAction + 1,

        // touch events on the display, from Gui to the UI implementations
        Back = GuiTriggerConst.ScreenTouchTriggerStart,
        Ok,
        CancelAuthorisation,
        AcceptDepartureTime,
        SelectDepartureTime,
        SelectChargingMode,
        CloseCommercials,
        BackFromStopCharging,

        FinishedNotificationConfirmed,
        ThankYouForChargingConfirmed,
        UserClosedPaymentUi,

        ResetCharger,

        // touch events as the Operations workflows (ChargePoint.Logic) name them
        ChargerCommercialsResult = CloseCommercials,
        ChargerCommercialsSetDeparture = SelectChargingMode,
        ChargerSetDeparture = AcceptDepartureTime,
        ShowDepartureSelection = SelectDepartureTime,
        PlugCheckTimedOut = FinishedNotificationConfirmed,
        CleanUpTimeout = ThankYouForChargingConfirmed,

        // touch events as the presenter (Gui.Presenter) names them
        Queue = CloseCommercials,
        Stage2_Continue = SelectChargingMode,
        Stage2_SetDeparture = SelectDepartureTime,
        Continue = AcceptDepartureTime,
        ContinueFromSessionCompletion = ThankYouForChargingConfirmed,
        StopTransactionEvseWaiting = CancelAuthorisation,
        PhysicalTokenRemoved = CancelAuthorisation,
        AuthenticationCancelled = CancelAuthorisation,
        AckNotification = FinishedNotificationConfirmed,
        Cancel = BackFromStopCharging,
        AckFinished = ResetCharger + 1,
        Next

        #endregion all the other triggers send by the Gui, not just ChargingWindowOperation
    }
    /// <summary>
    /// Trigger values fall into three numeric ranges: internal state triggers from 0,
    /// non-state-changing triggers from 0x1000, and screen touches from 0x2000. A trigger's
    /// category can therefore be read from its value alone.
    /// </summary>
    public static class GuiTriggerConst
    {
        public const int InternalTriggerStart = 0;
        public const int NonStateChangingTriggerStart = 0x1000;
        public const int ScreenTouchTriggerStart = 0x2000;
    }

    public enum PaymentError
    {
        /// <summary>
        /// None is the first member, so an uninitialized PaymentError field reads as no error.
        /// </summary>
        None,

        CommunicationErrorTryAgain,

        TryAnotherConnector,
        PaymentNotPossible,
        
        NoSuchSatellite,
        NoSuchConnector,                  
        ConnectorNotAvailable,

        CommunicationNotEstablished,

        PreauthCanceled,
        InvalidCard,
        Declined,
        NoCard,
        PreauthError,
        CenterRejectedPreauth,
        AuthorizationExpired,

        ChargingStartedOnSatelliteMissing,
        ChargingStartedOnSatelliteTimeout,
        ChargingStartedOnSatelliteRejected,
        NoConnectorAvailable,

        // the same errors as the presenter (Gui.Presenter) names them
        CommunicationError = CommunicationErrorTryAgain,
        ConnectorError = TryAnotherConnector,
        TransactionNotPossible = PaymentNotPossible,
        SatelliteNotFound = NoSuchSatellite,
        ConnectorNotFound = NoSuchConnector,
        ConnectorBusy = ConnectorNotAvailable,
        ConnectorOffline = CommunicationNotEstablished,
        PreauthorizationCanceled = PreauthCanceled,
        InvalidCreditCard = InvalidCard,
        CardDeclined = Declined,
        CardNotInTerminal = NoCard,
        PreauthorizationError = PreauthError,
        RejectedByPaymentCenter = CenterRejectedPreauth,
        ChargingOnSatelliteMissing = ChargingStartedOnSatelliteMissing,
        ChargingOnSatelliteTimeout = ChargingStartedOnSatelliteTimeout,
        ChargingOnSatelliteRejected = ChargingStartedOnSatelliteRejected,
        AllConnectorsBusy = NoConnectorAvailable,

        // the same errors as the payment service (ChargePoint.Services) names them
        NoError = None,
        DecliendByCenter = CenterRejectedPreauth,
        DecliendByPaymentProvider = Declined,
        SatelliteOffline = CommunicationNotEstablished,
        MessageTimedOut = CommunicationErrorTryAgain,
        PaymentTimedOut = ChargingStartedOnSatelliteTimeout,
        ChargingNotStarted = ChargingStartedOnSatelliteRejected,
        PaymentRejected = PreauthCanceled,
        PaymentTerminalConnectionError = CommunicationErrorTryAgain,
        TransactionUnsuccessful = PaymentNotPossible,
        MessageRejected = NoConnectorAvailable + 1,
        MasterMismatch,
        SatelliteNotConfigured,
        DuplicateCreditCardScan,
        InvalidResponseFromPaymentProvider,
    }

    /// <summary>
    /// CloseLevel uses these values to pick which layer to close. The trailing comments mark each
    /// level as main, modal or informational.
    /// </summary>
    public enum UiLevel
    {
        MainWindow,        // main
        Authorization,     // modal
        Popup,             // modal
        Payment,           // info
        SystemInfo,        // info
        ScreenSaver,

        // the levels as Operations (ChargePoint.Logic) names them
        ChargePoint = MainWindow,
        UserAuthorization = Authorization,

        // the presenter's (Gui.Presenter) levels, in drawing order; the screen saver layer stays the highest
        Navigational = ScreenSaver + 1,
        Welcome,
        Level2,
        Configuration,
        Settings,
        Profileadmin,
        Modal,
        Blocking,
        Privileged,
        ScreenSaverCycle,
        ScreenSaverLayer
    }

    /// <summary>
    /// Application states the presenter starts in before any application has sent one.
    /// </summary>
    public enum AppState
    {
        SystemBootStart = UiLevel.MainWindow
    }
}
