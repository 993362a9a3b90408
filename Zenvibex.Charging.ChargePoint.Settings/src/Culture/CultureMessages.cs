/*
 * Holds every text shown on the charge point screens as public string fields with English
 * defaults. FallbackCulture uses a new instance as it is, and CultureDescription carries one to
 * and from the culture JSON files, so these initializers are the texts of the fallback culture and
 * of any dump of it. Fields containing {n} are composite format strings whose arguments are
 * supplied wherever they are formatted. Leading \n sequences are part of each value and push the
 * text down one line per break when rendered with line breaks.
 */
using System;
using System.Linq;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings.Culture
{
    public class CultureMessages
    {
        /// <summary>
        /// These seven fields default to null, unlike their Help_…1 counterparts further down. The
        /// fallback culture therefore has no second help text, and code reading these fields gets
        /// null unless a culture file sets them.
        /// </summary>
        public string Help_Rfid2 = null;
        public string Help_Pin2 = null;
        public string Help_SMS2 = null;
        public string Help_App2 = null;
        public string Help_AuthorizationError2 = null;
        public string Help_AuthorizationExpired2 = null;
        public string Help_Departure2 = null;

        /// <summary>
        /// LangCode and LangName are plain text describing the language of this message set.
        /// Nothing here checks them against Culture.Id or the file name.
        /// </summary>
        public string LangCode = "EN";
        public string LangName = "English";

        /// <summary>
        /// The two leading line breaks are part of the value, so the prompt starts on its third
        /// line when rendered with line breaks.
        /// </summary>
        public string Login_SelectMode = "\n\nSELECT LOGIN MODE";
        /// <summary>
        /// The login mode labels are short upper-case words kept apart from the Duo_Login… labels
        /// below, so translating one group does not change the other.
        /// </summary>
        public string Login_SMS = "SMS";
        public string Login_Rfid = "RFID";
        public string Login_App = "APP";
        public string Login_Pin = "PIN";
        public string Login_BankCard = "BANK";

        public string Login_TypeSMSTitle = "TYPE SMS";
        /// <summary>
        /// Expects two arguments in order: {0} goes inside the quoted START command and {1} after
        /// "to number", while the \" sequences put literal quotes in the text. With arguments 17
        /// and 1234 it reads "START 17" to number 1234.
        /// </summary>
        public string Login_TypeSMSText = "\n\n\"START {0}\" to number {1} to login to the station";
        public string Login_GenerateSMSTitle = "GENERATE SMS";
        /// <summary>
        /// Six leading line breaks, more than the other login texts, move this hint further down.
        /// Login_AppQRText uses the same count.
        /// </summary>
        public string Login_GenerateSMSText = "\n\n\n\n\n\nScan with QR reader to generate the SMS";

        /// <summary>
        /// A single break comes before the title text. Of the login titles here, only this one
        /// starts with a break.
        /// </summary>
        public string Login_HoldRfidTitle = "\nAPPROACH CARD";
        public string Login_HoldRfidText = "\n\n\nTo area below the screen";

        public string Login_AppCodeTitle = "TYPE CODE";
        /// <summary>
        /// The \" escapes put the button caption in quotation marks inside the text.
        /// </summary>
        public string Login_AppCodeText = "\n\n\nTap \"Unlock station\" and type the code";
        public string Login_AppQRTitle = "QR CODE";
        public string Login_AppQRText = "\n\n\n\n\n\nTap \"Unlock station\" and scan the code";

        public string Login_PaymentConnectVehicle = "Connect vehicle";
        public string Login_Authenticating = "\n\nAUTHENTICATING";

        /// <summary>
        /// The embedded \n splits the phrase over two lines after the two leading breaks.
        /// </summary>
        public string AuthExpired = "\n\nAUTHENTICATION\nEXPIRED";

        /// <summary>
        /// The title ends with a comma, and every AuthError_ detail below begins in lower case
        /// after two breaks. Title and detail therefore read as one sentence, for example "SORRY,"
        /// followed by "your identity has expired."
        /// </summary>
        public string AuthError_Title = "SORRY,";
        public string AuthError_Blocked = "\n\nyour identity has been blocked.";
        public string AuthError_Concurrent = "\n\nyou are already charging somewhere else.";
        public string AuthError_Expired = "\n\nyour identity has expired.";
        public string AuthError_InternalError = "\n\nunknown error occurred on the charge point.";
        public string AuthError_NoCommunication = "\n\nno connection with control centre, authorisation is currently not possible.";
        public string AuthError_UnknownCard = "\n\nwe cannot recognise your identity, you are not registered yet.";
        public string AuthError_ConnectorFault = "\n\nconnector in fault.";
        public string AuthError_IdentificationCannotStopCharging = "\n\nthis identity is not allowed to stop the charging.";
        public string AuthError_CardNotUsedInCharging = "\n\nthis identity is not allowed to stop any session.";
        public string AuthError_Reserved = "\n\nreserved for another user.";
        /// <summary>
        /// Button captions for the authorisation error screen. They have no leading breaks.
        /// </summary>
        public string AuthError_Button_Support = "Support";
        public string AuthError_Button_Register = "Register";

        public string BeCh_ConnectVehicleTitle = "\n\n\nCONNECT THE CABLE";
        /// <summary>
        /// An empty string is a valid value: fields like this one that default to "" show nothing
        /// in the fallback culture.
        /// </summary>
        public string BeCh_ConnectVehicleText = "";

        public string BeCh_WaitingVehicleTitle = "\n\n\nWAITING FOR VEHICLE TO RESPOND";
        public string BeCh_WaitingVehicleText = "";

        /// <summary>
        /// In both mode pairs the button names the opposite mode, and the text ends with "with" so
        /// it leads into that caption, as in "Optimise charging with" followed by Smart Mode.
        /// </summary>
        public string BeCh_ChargingModeFastTitle = "POWER MODE";
        public string BeCh_ChargingModeFastButton = "Smart Mode";
        public string BeCh_ChargingModeFastText = "\n\n\n\nOptimise charging with";

        public string BeCh_ChargingModeSmartTitle = "SMART MODE";
        /// <summary>
        /// Two zero-padded numbers: arguments 7 and 5 give 07:05.
        /// </summary>
        public string BeCh_ChargingModeSmartTime = "{0:00}:{1:00}";
        public string BeCh_ChargingModeSmartButton = "Fast Mode";
        public string BeCh_ChargingModeSmartText = "\n\n\n\nAccelerate charging with";

        public string Charging_Status_ErrorTitle = "SORRY";
        public string Charging_Status_ErrorButton = "Help";
        public string Charging_Status_PausedByEVTitle = "VEHICLE HAS PAUSED CHARGING";
        public string Charging_Status_PausedByEVText = "\n\n\nWaiting for vehicle to start or resume charging";
        public string Charging_Status_PausedByEVSETitle = "CHARGING PAUSED";
        public string Charging_Status_PausedByEVSEText = "\n\nCharging has been paused due to cluster limitations, charging profile or a Modbus command.";
        public string Charging_Status_PowerManagementTitle = "GOOD TO KNOW";
        public string Charging_Status_PowerManagementText = "\n\nIf you are not in a hurry, switch to cost-optimised charging to let INCH AI balance energy and costs.";
        public string Charging_Status_PowerManagementButton = "Switch now";

        /// <summary>
        /// The 0.00 format rounds to two decimals, so 3.456 becomes 3.46 kW, using the decimal
        /// separator of whatever culture formats it.
        /// </summary>
        public string Charging_Status_PowerNumber = "{0:0.00} kW";
        public string Charging_Status_EnergyNumber = "{0:0.00} kWh";
        /// <summary>
        /// The 0 format rounds to a whole number, so 12.6 becomes 13 km.
        /// </summary>
        public string Charging_Status_RangeNumber = "{0:0} km";
        /// <summary>
        /// Each part is padded to two digits but longer values are not cut. For example, 1, 5 and 9
        /// give 01:05:09, and 123 hours give 123:05:09.
        /// </summary>
        public string Charging_Status_SessionTimeNumber = "{0:00}:{1:00}:{2:00}";
        public string Charging_Status_DepartureTimeNumber = "{0:00}:{1:00}";

        public string Charging_Status_Power = "\n\n\nCurrent power";
        public string Charging_Status_Energy = "\n\n\nAlready charged";
        /// <summary>
        /// Has the same text as Charging_Status_Energy, but the two are separate fields, so a
        /// translation must set each one.
        /// </summary>
        public string Charging_Status_Range = "\n\n\nAlready charged";
        public string Charging_Status_Time = "\n\n\nCharging time elapsed";

        public string Charging_Status_SuperFastTitle = "POWER MODE";
        public string Charging_Status_SuperFastText = "";
        public string Charging_Status_SuperSmartTitle = "SMART MODE";
        /// <summary>
        /// Same text as Charging_Status_DepartureText below, again as a separate field.
        /// </summary>
        public string Charging_Status_SuperSmartText = "\n\nDeparture at";
        public string Charging_Status_SuperTime = "{0:00}:{1:00}";
        /// <summary>
        /// Six breaks, then the number: 42.4 gives "42 km charged" on the seventh line.
        /// </summary>
        public string Charging_Status_SuperRange = "\n\n\n\n\n\n{0:0} km charged";

        public string Charging_Status_DepartureText = "\n\nDeparture at";
        public string Charging_Status_DepartureButton = "Change";
        
        public string Charging_Departure = "Set departure time";

        public string Charging_Stop = "\n\nDO YOU WANT TO STOP CHARGING?";

        //EVSE Errors
        public string EvseError_ConnectorDidntLock = "Connector did not lock.";
        /// <summary>
        /// The EvseError_ texts are full sentences ending with a period and have no leading breaks,
        /// unlike the screen titles.
        /// </summary>
        public string EvseError_ContactorNotTurnOn = "Contactor did not turn on (wrong number of phases configured?).";
        public string EvseError_ContactorWelding = "Contactor welding.";
        public string EvseError_CpLineGroundingFault = "Grounding fault.";
        public string EvseError_CpVoltageOutOfRange = "Voltage out of range.";
        public string EvseError_CriticalError = "Critical EVSE error.";
        public string EvseError_DiodeInCarMalfunction = "Diode malfunction.";
        public string EvseError_PhasesLostDuringCharging = "Phase lost.";
        public string EvseError_PpLineOutOfRange = "Current over cable capacity.";
        public string EvseError_LeakageDetected = "Current leakage detected. Restart your session.";
        public string EvseError_LeakageDetectionError = "Leakage detection error.";
        public string EvseError_ProtectionTripped = "Protection tripped.";

        public string FinishedTitle = "\n\n\nCHARGING FINISHED";
        public string FinishedText = "";
        /// <summary>
        /// This error pair uses a title with two leading breaks and a text with none, unlike the
        /// three breaks of FinishedTitle.
        /// </summary>
        public string FinishedErrorTitle = "\n\nOVERCURRENT ERROR";
        public string FinishedErrorText = "Vehicle charged more than allowed";

        /// <summary>
        /// Same number patterns as the Charging_Status_ values: 3.456 gives 3.46 kWh and 12.6 gives
        /// 13 km.
        /// </summary>
        public string Charging_Finished_EnergyNumber = "{0:0.00} kWh";
        public string Charging_Finished_Energy = "\n\n\nTotal consumed energy";
        public string Charging_Finished_RangeNumber = "{0:0} km";
        public string Charging_Finished_Range = "\n\n\nTotal charged range";
        /// <summary>
        /// Three padded parts, as in Charging_Status_SessionTimeNumber: 0, 42 and 7 give 00:42:07.
        /// </summary>
        public string Charging_Finished_TimeNumber = "{0:00}:{1:00}:{2:00}";
        public string Charging_Finished_Time = "\n\n\nTotal charging time";
        public string Charging_Finished_SuperTitle = "\n\n\nREADY TO GO";
        public string Charging_Finished_SuperRangeNumber = "\n\n\n\n\n\n{0:0} km charged";

        public string ThankYouForCharging = "\n\nTHANK YOU FOR CHARGING!";

        public string UpdateFirmwareTitle = "\n\n\nUPDATING";
        public string UpdateFirmwareText = "\n\n\n\n\n\nThis will take a few minutes. Please be patient.";

        public string RebootTitle = "\n\n\nREBOOTING";
        /// <summary>
        /// The … at the end of this and of several texts below is one ellipsis character, not three
        /// dots, so the file encoding must preserve it.
        /// </summary>
        public string RebootText = "\n\n\n\n\n\nPlease wait until the charger restarts …";

        /// <summary>
        /// Apart from CloseHint, which has two breaks, the ScreenSaver_ titles carry three leading
        /// breaks. The InFault_ reason texts carry none.
        /// </summary>
        public string ScreenSaver_CloseHint = "\n\nTouch to learn more";
        public string ScreenSaver_Available = "\n\n\nREADY TO CHARGE";
        public string ScreenSaver_ChargingPublic = "\n\n\nCHARGING";
        public string ScreenSaver_ChargingPublic_Paused = "\n\n\nCHARGING PAUSED";
        public string ScreenSaver_ChargingFast = "\n\n\nCHARGING IN POWER MODE";
        public string ScreenSaver_ChargingFinished = "\n\n\nCHARGING FINISHED";
        public string ScreenSaver_ChargingInteractive = "\n\n\nCHARGING IN SMART MODE";
        public string ScreenSaver_InFault = "\n\n\nIN FAULT";
        public string ScreenSaver_InFault_StartFailed = "Error during initialisation";
        public string ScreenSaver_InFault_EnergyMeterFailure = "Energy meter failure";
        public string ScreenSaver_InFault_LowVoltage = "Wrong wiring or low voltage";
        public string ScreenSaver_InFault_Unknown = "Unknown error";
        public string ScreenSaver_OutOfOperation = "\n\n\nOUT OF OPERATION";
        public string ScreenSaver_Reserved = "\n\n\nRESERVED";

        public string EnteringServiceMenuTitle = "\n\n\nENTERING SERVICE MENU";

        public string ServiceWindow_FactoryResetButton = "Factory Reset";
        /// <summary>
        /// Plain sentences with no placeholders or leading breaks.
        /// </summary>
        public string ServiceWindow_FactoryResetConfirm = "Do you really wish to reset the charger configuration to factory settings? You will not lose any other data.";
        public string ServiceWindow_ResetChargerButton = "Restart Charger";
        public string ServiceWindow_ResetChargerConfirm = "Do you really wish to restart the charger?";
        /// <summary>
        /// This single leading break is the only one among the ServiceWindow_ texts.
        /// </summary>
        public string ServiceWindow_Rebooting = "\nCharger is restarting";
        public string ServiceWindow_Cancel = "Cancel";
        public string ServiceWindow_Closing = "Please wait …";
        
        /// <summary>
        /// The help texts share one argument order. Help_Rfid1 uses only {1}, Help_SMS1 uses {1},
        /// {2} twice and {3}, and Help_AuthorizationError1 uses {1} and {0}. string.Format throws
        /// FormatException when an index goes past the arguments passed, so Help_SMS1 needs at
        /// least four arguments, while unused lower indices are simply skipped.
        /// </summary>
        public string Help_Rfid1 = "Please register on {1} as a new subscriber to get an RFID card. You can also use valid roaming cards registered at one of our partners.";
        public string Help_Pin1 = "Please register on {1} as a new subscriber to get a valid PIN code.";
        public string Help_SMS1 = "Please register on {1} as a new subscriber for SMS activation. You can then start a charging session by sending an SMS with content \"START {2}\" to {3} and stop with \"STOP {2}\".";
        /// <summary>
        /// Uses only {1}, the same index that follows "register on" in the texts above.
        /// </summary>
        public string Help_App1 = "You can use our smart phone app to use our charging services. Please download the app from {1}. By using the app you can quickly start charging by scanning the QR code on the charger.";
        public string Help_AuthorizationError1 = "Your identity is probably not registered or is blocked. Please register on {1} or contact our support on {0}.";
        /// <summary>
        /// Uses only {0}, as does Help_SupportText below.
        /// </summary>
        public string Help_AuthorizationExpired1 = "Please contact our support on {0}.";
        /// <summary>
        /// Has no placeholder, so formatting it with any arguments returns it unchanged.
        /// </summary>
        public string Help_Departure1 = "When you insert departure time, you help interactive charging algorithms to control charging power to reduce the price of your charging. When several chargers are occupied, users with higher priority or demand will be charged faster.";
        public string Help_SupportText = "For more information please contact our support: {0}";

        public string Inch_PaymentSatelliteInstructionsTitle = "To charge here:";
        /// <summary>
        /// The step texts carry their own numbering, and {0} takes the station number.
        /// </summary>
        public string Inch_PaymentSatelliteInstructionsStep1 = "1. Walk to station number {0}";
        public string Inch_PaymentSatelliteInstructionsStep2 = "2. Type in payment code:";


        public string Duo_ChargingStartedTitle = "Charging started";
        /// <summary>
        /// {0} is inserted as given, so 2 gives "Connector 2".
        /// </summary>
        public string Duo_Connector = "Connector {0}";
        /// <summary>
        /// Takes two arguments: 1 and "Charging" give "Connector 1: Charging".
        /// </summary>
        public string Duo_ConnectorStatusTitle = "Connector {0}: {1}";
        /// <summary>
        /// VehicleMax and EvseMax default to the same text. The 0.0 format keeps one decimal, so 11
        /// gives "max 11.0 kW".
        /// </summary>
        public string Duo_ConnectorStatusVehicleMax = "max {0:0.0} kW";
        public string Duo_ConnectorStatusEvseMax = "max {0:0.0} kW";
        public string Duo_ConnectorStatusSupportButton = "Support";
        public string Duo_ConnectVehicleTitle = "Connect vehicle";
        public string Duo_ConnectVehicleTitleWithConnector = "Connect vehicle to connector {0}";
        public string Duo_FinishedTitle = "Charging finished";
        public string Duo_FinishedEnergyConsumed = "Consumed energy";
        public string Duo_FinishedSessionTime = "Session time";
        /// <summary>
        /// Mixes a plain argument and a formatted one: 2 and 22 give "Connector 2 (max 22.0 kW)".
        /// </summary>
        public string Duo_LoginTitle = "Connector {0} (max {1:0.0} kW)";
        public string Duo_LoginPricingButton = "Pricing";
        public string Duo_LoginRfid = "RFID";
        public string Duo_LoginRfidTitle = "Approach your RFID card to the reader below";
        /// <summary>
        /// The embedded \n splits the text into two lines, and Duo_LoginAppHelpText uses the same
        /// layout.
        /// </summary>
        public string Duo_LoginRfidText = "Don't have our Mobility Brand Card?\nUse one of the partner cards.";
        public string Duo_LoginApp = "App";
        public string Duo_LoginAppTitle = "Use app to scan or type the code";
        public string Duo_LoginAppHelpTitle = "Supported apps";
        public string Duo_LoginAppHelpText = "Don't have our Mobility Brand App?\nUse one of the partner apps.";
        public string Duo_LoginPin = "PIN";
        public string Duo_LoginPinTitle = "Enter PIN";
        public string Duo_LoginPinConfirm = "Confirm";
        public string Duo_LoginCard = "Card";
        public string Duo_PayHere = "Pay here";
        /// <summary>
        /// {0} is inserted inside the parentheses with default formatting for whatever type is
        /// passed.
        /// </summary>
        public string Duo_PaymentAuthorizationExpired = "Authorisation has expired because charging has not started within allotted time ({0}).";
        public string Duo_PaymentBankCardAccepted = "Bank card accepted!";
        public string Duo_PaymentCenterRejectedPreauth = "Center rejected this transaction.";
        public string Duo_PaymentChargingStartedTitle = "Charging has started";
        public string Duo_PaymentChargingStartedOnConnector = "on connector {0}";
        /// <summary>
        /// {0} is the connector named in the text, and the trailing … is a single character.
        /// </summary>
        public string Duo_PaymentCheckingConnector = "Checking availability of connector {0} …";
        public string Duo_PaymentCodeConfirm = "Confirm";
        public string Duo_PaymentCommunicationErrorTryAgain = "Something went wrong. Please try again.";
        public string Duo_PaymentConnectVehicleTitle = "Connect vehicle to connector {0}";
        public string Duo_PaymentDeclined = "Payment was declined or connection with payment system failed.";
        public string Duo_PaymentError = "Error";
        public string Duo_PaymentErrorConnectorNotAvailable = "Connector {0} is not available.";
        public string Duo_PaymentErrorCommunicationNotEstablished = "Communication with connector {0} cannot be established.";
        public string Duo_PaymentErrorInvalidCard = "This card is invalid. Please use another.";
        public string Duo_PaymentChargingStartedOnSatelliteMissing = "No response from center";
        public string Duo_PaymentChargingStartedOnSatelliteMissingText = "Center did not respond. We will cancel the session and return the funds. Please try again. Use the same payment code.";
        public string Duo_PaymentChargingStartedOnSatelliteRejected = "No response from vehicle";
        public string Duo_PaymentChargingStartedOnSatelliteRejectedText = "Please walk to your connector and check that cable is connected. Perhaps schedule in EV is preventing us to start. If unsuccessful, we will cancel the session and return the funds.";
        /// <summary>
        /// Of the three no-response pairs, only this title takes an argument, {0}. All three longer
        /// texts have no placeholders.
        /// </summary>
        public string Duo_PaymentChargingStartedOnSatelliteTimeout = "No response from connector {0}";
        public string Duo_PaymentChargingStartedOnSatelliteTimeoutText = "Connector did not respond. We will cancel the session and return the funds. Please try again. Use the same payment code.";
        public string Duo_PaymentErrorNoCard = "No card was presented.";
        /// <summary>
        /// {0} is wrapped in parentheses, so "A1" gives "Connector code (A1) is incorrect."
        /// </summary>
        public string Duo_PaymentErrorNoSuchConnector = "Connector code ({0}) is incorrect.";
        public string Duo_PaymentErrorNoSuchSatellite = "Charger code ({0}) is incorrect.";
        public string Duo_PaymentErrorTryAnotherConnector = "Please try another connector.";
        public string Duo_PaymentErrorPreauthCanceled = "Preauthorisation has been canceled.";
        /// <summary>
        /// The invoice text and the invoice URL text each take a single {0}, inserted as given.
        /// </summary>
        public string Duo_PaymentInvoice = "Invoice will be available after session on {0}";
        public string Duo_PaymentInvoiceUrl = "Invoice URL: {0}";
        public string Duo_PaymentNoConnectorAvailable = "No available connectors";
        public string Duo_PaymentNotPossible = "Payment is not possible on this charger.";
        public string Duo_PaymentPreauthError = "Unexpected error during preauthorisation.";
        public string Duo_PaymentPresentBankCard = "Present bank card to the terminal below";
        public string Duo_PaymentRemoteStartTitle = "Remote start";
        public string Duo_PaymentSatelliteInstructionsTitle = "To charge here with bank card:";
        public string Duo_PaymentSatelliteInstructionsStep1 = "1. Walk to station number {0}";
        /// <summary>
        /// The embedded break puts the parenthesised hint on its own line.
        /// </summary>
        public string Duo_PaymentSatelliteInstructionsStep2 = "2. Type in the code above\n(button Pay here)";
        public string Duo_PaymentSelectChargerTitle1 = "Pay with a bank card";
        public string Duo_PaymentSelectChargerTitle2 = "here and start charging";
        public string Duo_PaymentSelectLocalConnectorTitle = "Select local connector";
        public string Duo_PaymentSelectLocallyText = "Charge on this charger";
        public string Duo_PaymentSelectRemotelyText = "Charge on another charger";
        public string Duo_PaymentTroubleshootButton = "Troubleshoot";
        public string Duo_PaymentTroubleshootOkButton = "OK";
        public string Duo_PaymentTroubleshootRetryButton = "Retry";
        public string Duo_PaymentTypeInPaymentCode = "Type in your payment code";
        public string Duo_PaymentWaitingForRemoteStart = "Waiting for response …";
        /// <summary>
        /// Minutes are not padded but seconds are: 2 and 5 give 2:05, and 12 and 30 give 12:30.
        /// </summary>
        public string Duo_PaymentWaitingForRemoteStartCountdown = "{0}:{1:00}";
        public string Duo_PricesTitle = "Prices";
        /// <summary>
        /// An amount with two decimals, then the second argument after a space: 0.3 and EUR give
        /// "0.30 EUR".
        /// </summary>
        public string Duo_PricesRate = "{0:0.00} {1}";
        public string Duo_ReservedByAnotherUser = "Reserved for another user";
        public string Duo_ScreenSaverTitle = "Touch";
        public string Duo_StatusSessionTitle = "Session {0}";
        /// <summary>
        /// Same three padded parts as the other session time texts.
        /// </summary>
        public string Duo_StatusSessionTime = "{0:00}:{1:00}:{2:00}";
        public string Duo_StatusEnergyConsumed = "kWh consumed";
        public string Duo_StatusConnectCable = "Connect cable";
        public string Duo_StatusMaxPower = "Max {0:0.0} kW";
        public string Duo_StatusUnknown = "Unknown";
        /// <summary>
        /// The status captions are plain words without placeholders. The Duo_StatusUnavailable
        /// field shows "Inoperative", so its field name and its text differ.
        /// </summary>
        public string Duo_StatusAvailable = "Available";
        public string Duo_StatusPreparing = "Preparing";
        public string Duo_StatusCharging = "Charging";
        public string Duo_StatusSuspendedEVSE = "Paused by EVSE";
        public string Duo_StatusSuspendedEV = "Paused by EV";
        public string Duo_StatusFinishing = "Finishing";
        public string Duo_StatusReserved = "Reserved";
        public string Duo_StatusUnavailable = "Inoperative";
        public string Duo_StatusFaulted = "Faulted";
        /// <summary>
        /// {0} names the connector inside the question: 3 gives "Are you sure you want to stop
        /// charging on connector 3?"
        /// </summary>
        public string Duo_StopQuestion = "Are you sure you want to stop charging on connector {0}?";
        public string Duo_StopButton = "Stop";
        public string Duo_SupportConnectorID = "Connector ID";
        public string Duo_SupportTitle = "Help line";
        public string Duo_WaitingForAuthResponse = "Waiting for authentication response …";
        public string Duo_WaitingVehicleTitle = "Waiting for vehicle to respond …";
        public string Duo_Loading = "Loading …";
        public string Duo_RebootInProgress = "Reboot in progress …";
    }
}
