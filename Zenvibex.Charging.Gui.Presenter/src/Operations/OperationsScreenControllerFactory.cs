/*
 * Chooses, per charge point model, which namespaces hold the screen controllers and which table
 * maps charger state names to screen names. The constructor sets the inherited Namespaces and
 * Screens members together from the model, so the two always come from the same branch.
 * SingleScreens serves every model except Duo, and DuoScreens serves Duo. Table values are mostly
 * short screen names such as "InFault" or "Duo_Status". In the Duo table, two values are built
 * from the Misc prefix instead. Several states can share one screen, as ChargingOverview and
 * ChargingDeparture both give "Charging_Status".
 */
using System.Collections.Generic;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations
{
    /// <summary>
    /// The class adds only its model-dependent tables and namespace lists to the base factory.
    /// </summary>
    internal class OperationsScreenControllerFactory : ScreenControllerFactory
    {
        /// <summary>
        /// Full Misc namespace with its trailing dot. Appending a class name such as
        /// "LoadingController" gives a fully qualified type name. DuoScreens does this for PreInit
        /// and ChargingStopped, because its namespace list does not contain Misc.
        /// </summary>
        private const string Misc = "Zenvibex.Charging.Gui.Presenter.Operations.Misc.";

        /// <summary>
        /// The screen for each state Operations sends (ChargerState names of its charger,
        /// authentication and payment workflows) on a one-EVSE charger.
        /// </summary>
        private static readonly Dictionary<string, string> SingleScreens = new()
        {
            [nameof(ChargerState.PreInit)] = "Loading",
            [nameof(ChargerState.ServiceMenu)] = "SystemInformation",
            [nameof(ChargerState.Available)] = "Login_SelectMode",
            [nameof(ChargerState.Authenticated)] = "Login_Possibilities",
            [nameof(ChargerState.Pricing)] = "TODO",
            [nameof(ChargerState.WaitingForCable)] = "AtCh_ConnectVehicle",
            [nameof(ChargerState.WaitingForCharging)] = "AtCh_WaitingVehicle",
            [nameof(ChargerState.ChargingDepartureChargerFacing)] = "Charging_ChargingModeOnStarted",
            [nameof(ChargerState.ChargingDepartureVehicleFacing)] = "Charging_ChargingModeOnStarted",
            [nameof(ChargerState.ChargingDepartureSelection)] = "Charging_DepartureOnStarted",
            [nameof(ChargerState.ChargingCommercialsShown)] = "Charging_Commercials",
            [nameof(ChargerState.ChargingOverview)] = "Charging_Status",
            [nameof(ChargerState.ChargingDeparture)] = "Charging_Status",
            [nameof(ChargerState.ChargingPrepayment)] = "TODO",
            [nameof(ChargerState.ChargingPrepaymentAccepted)] = "TODO",
            [nameof(ChargerState.ChargingPrepaymentPayPal)] = "TODO",
            [nameof(ChargerState.Finishing)] = "Finished_Notification",
            [nameof(ChargerState.ChargingStopped)] = "Finished_Notification",
            [nameof(ChargerState.Plugged)] = "Finished_Notification",
            [nameof(ChargerState.PlugPersistentlyPlugged)] = "Finished_Plugged",
            [nameof(ChargerState.PlugEvConnectionLost)] = "Finished_Unplugged",
            [nameof(ChargerState.SoftWarning)] = "Finished_OvercurrentError",
            [nameof(ChargerState.Faulted)] = "InFault",
            [nameof(ChargerState.WaitingForAuthServer)] = "Auth_WaitingForAuthResponse",
            [nameof(ChargerState.WaitingForCard)] = "Auth_AuthorizationFailed",
            [nameof(ChargerState.AuthenticationServiceUnavailable)] = "Auth_AuthorizationFailed",
            [nameof(ChargerState.WaitingForBlueApp)] = "Login_App",
            [nameof(ChargerState.ChargingStopConfirmation)] = "Charging_Stop",
        };

        /// <summary>
        /// The same for the two-EVSE Duo, whose main screen shows both EVSEs.
        /// </summary>
        private static readonly Dictionary<string, string> DuoScreens = new()
        {
            [nameof(ChargerState.PreInit)] = Misc + "LoadingController",
            [nameof(ChargerState.ServiceMenu)] = "SystemInformation",
            [nameof(ChargerState.PluggedCable)] = "Duo_Status",
            [nameof(ChargerState.Idle)] = "Duo_Status",
            [nameof(ChargerState.VentilationRequired)] = "Duo_Status",
            [nameof(ChargerState.Authentication)] = "Duo_Status",
            [nameof(ChargerState.PowerAvailableCheck)] = "Duo_Status",
            [nameof(ChargerState.WaitingCardAuthentication)] = "Duo_Status",
            [nameof(ChargerState.Authorized)] = "Duo_Status",
            [nameof(ChargerState.Online)] = "Duo_Status",
            [nameof(ChargerState.Finishing)] = "Duo_Status",
            [nameof(ChargerState.CheckingAuthentication)] = "Duo_WaitingForAuthResponse",
            [nameof(ChargerState.AuthenticatingCard)] = "Duo_WaitingForAuthResponse",
            [nameof(ChargerState.AuthenticationTimedOut)] = "Duo_AuthorizationFailed",
            [nameof(ChargerState.WaitCarConnection)] = "Duo_ConnectVehicle",
            [nameof(ChargerState.Charging)] = "Duo_ChargingStarted",
            [nameof(ChargerState.CleanUp)] = "Duo_FinishedPlugged",
            [nameof(ChargerState.CleanUpStopping)] = "Duo_FinishedPlugged",
            [nameof(ChargerState.InEmergency)] = "Duo_ConnectorError",
            [nameof(ChargerState.WaitingForRfidScan)] = "Duo_LoginRfid",
            [nameof(ChargerState.WaitingForRemoteAuthentication)] = "Duo_LoginApp",
            [nameof(ChargerState.WaitingForPluginChargingContractGeneration)] = "Duo_WaitingForAuthResponse",
            [nameof(ChargerState.WaitingForSmartChargingPluginAuthentication)] = "Duo_WaitingForAuthResponse",
            [nameof(ChargerState.ConnectingServer)] = "Payment_CheckingConnector",
            [nameof(ChargerState.WaitStartPreparationNotification)] = "Payment_PresentBankCard",
            [nameof(ChargerState.WaitingForPayment)] = "Payment_PresentBankCard",
            [nameof(ChargerState.PaymentAccepted)] = "Payment_BankCardAccepted",
            [nameof(ChargerState.Preparation)] = "Payment_WaitingForChargingStartedOnSatellite",
            [nameof(ChargerState.ChargingInProgress)] = "Payment_ChargingStarted",
            [nameof(ChargerState.ChargingFinishing)] = "Payment_ChargingStarted",
            [nameof(ChargerState.ChargingStopped)] = Misc + "TODOController",
            [nameof(ChargerState.SessionEnded)] = "Payment_Error",
            [nameof(ChargerState.ChargingStopConfirmation)] = "Duo_Stop",
        };

        /// <summary>
        /// The model is read only here, so changing which screens a model uses means changing this
        /// switch or one of the two tables.
        /// </summary>
        public OperationsScreenControllerFactory(ChargePointModel model) : base()
        {
            // Duo uses only its own namespace; other models search the general operation groups
            // and then the shared screen controllers.
            switch (model)
            {
                // Duo has two EVSEs, so it gets its own namespace and state table instead of the
                // single-EVSE ones.
                case ChargePointModel.Duo:
                    // This is the only namespace listed for Duo. Duo screens kept elsewhere are
                    // reached through the Misc prefix in DuoScreens, as with PreInit's
                    // LoadingController.
                    Namespaces = new[]
                    {
                        "Zenvibex.Charging.Gui.Presenter.Operations.Duo."
                    };
                    // Duo states use the DuoScreens table, whose keys differ from SingleScreens,
                    // for example Idle and Charging, apart from a few shared ones such as PreInit
                    // and Finishing.
                    Screens = DuoScreens;
                    break;

                // Every model value other than Duo lands here, including any value added to
                // ChargePointModel later without a case of its own.
                default:
                    // Misc is in this list, so single-EVSE entries such as "InFault" and "Loading"
                    // need no namespace prefix, unlike the Duo table's Misc entries. Each prefix
                    // ends with a dot, like the Misc constant.
                    Namespaces = new[]
                    {
                        "Zenvibex.Charging.Gui.Presenter.Operations.Authorization.",
                        "Zenvibex.Charging.Gui.Presenter.Operations.AttemptCharging.",
                        "Zenvibex.Charging.Gui.Presenter.Operations.Charging.",
                        "Zenvibex.Charging.Gui.Presenter.Operations.Login.",
                        "Zenvibex.Charging.Gui.Presenter.Operations.Charging.",
                        "Zenvibex.Charging.Gui.Presenter.Operations.Misc.",
                        "Zenvibex.Charging.Gui.Presenter.ScreenControllers."
                    };
                    // The single-EVSE table maps ChargerState names, such as Faulted to "InFault"
                    // and Available to "Login_SelectMode".
                    Screens = SingleScreens;
                    break;
            }
        }
    }
}
