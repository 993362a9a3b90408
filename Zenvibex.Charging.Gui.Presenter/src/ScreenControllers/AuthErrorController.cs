/*
 * Screens that report a failed charging authorization build on this base class. The static helper
 * turns an authorization result into message text, button text and a button label id. Text is
 * returned as functions of Culture, so it is looked up in the language that is active when the
 * screen is drawn. Subclasses give their button label that id, and a touch on it reaches
 * OpenSupportHelp or OpenRegisterHelp through the base class's event map. Each of those pushes a
 * blocking help screen onto the UI message queue. Back and the inactivity timeout both close this
 * controller's level.
 */
using System;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    abstract class AuthErrorController : MinimalScreenController
    {
        /// <summary>
        /// These are label ids, not button flags. GetTextForAuthorizationFailedData hands one back
        /// as buttonId, and the constructor maps each one to its help action.
        /// </summary>
        const int SupportButtonId = 1;
        const int RegisterButtonId = 2;

        protected AuthErrorController(ScreenControllerParams args) : base(args)
        {
            // Setting TimeoutAction turns on the base inactivity timer. When the timer fires, the
            // level closes; the screen saver does not open.
            TimeoutAction = Close;

            // This replaces the base mapping of Back, which loads the previous controller, because
            // Map overwrites the entry for the same key.
            Map(ButtonFlags.Back, Close);
            Map(SupportButtonId, OpenSupportHelp);
            Map(RegisterButtonId, OpenRegisterHelp);
        }

        /// <summary>
        /// The outputs default to the support button. Unknown, invalid and rejected cards switch to
        /// the register button. For example, LocallyRejected gives AuthError_UnknownCard text,
        /// AuthError_Button_Register as button text and buttonId 2.
        /// </summary>
        protected static void GetTextForAuthorizationFailedData(AuthGuiTriggerData authData,
            out Func<Culture, string> text, out Func<Culture, string> buttonText, out int buttonId)
        {
            // Every listed case overwrites this empty default, and the default case throws, so
            // callers never receive it.
            text = c => ""; 
            buttonText = c => c.Messages.AuthError_Button_Support;
            buttonId = SupportButtonId;

            switch (authData.AuthorizationResult)
            {
                case ChargingAuthorizationStatus.BlockedMaxTransactions:
                    text = c => c.Messages.AuthError_Blocked;
                    break;
                case ChargingAuthorizationStatus.CardBlocked:
                case ChargingAuthorizationStatus.LocallyBlocked:
                    text = c => c.Messages.AuthError_Blocked;
                    break;
                case ChargingAuthorizationStatus.ConcurrentTx:
                    text = c => c.Messages.AuthError_Concurrent;
                    break;
                case ChargingAuthorizationStatus.CommunicationTimeout:
                    text = c => c.Messages.AuthError_Expired;
                    break;
                case ChargingAuthorizationStatus.Expired:
                case ChargingAuthorizationStatus.ExpiredLocal:
                    text = c => c.Messages.AuthError_Expired;
                    break;
                case ChargingAuthorizationStatus.InternalError:
                    text = c => c.Messages.AuthError_InternalError;
                    break;
                case ChargingAuthorizationStatus.Invalid:
                case ChargingAuthorizationStatus.LocallyInvalid:
                case ChargingAuthorizationStatus.LocallyRejected:
                    text = c => c.Messages.AuthError_UnknownCard;
                    buttonText = c => c.Messages.AuthError_Button_Register;
                    buttonId = RegisterButtonId;
                    break;
                case ChargingAuthorizationStatus.Unknown:
                    text = c => c.Messages.AuthError_UnknownCard;
                    buttonText = c => c.Messages.AuthError_Button_Register;
                    buttonId = RegisterButtonId;
                    break;
                case ChargingAuthorizationStatus.Offline:
                    text = c => c.Messages.AuthError_NoCommunication;
                    break;
                case ChargingAuthorizationStatus.ConnectorFault:
                    text = c => c.Messages.AuthError_ConnectorFault;
                    break;
                case ChargingAuthorizationStatus.IdentificationCannotStopCharging:
                    text = c => c.Messages.AuthError_IdentificationCannotStopCharging;
                    break;
                // Any status without a case here throws, including new enum values. Such a status
                // therefore needs its own case before an error screen can show it.
                default:
                    throw new ApplicationException("Unexpected authorization result " + authData.AuthorizationResult);
            }
        }

        /// <summary>
        /// The pushed HelpScreenController state makes one carousel slide per label, so this help
        /// screen has a single slide.
        /// </summary>
        void OpenSupportHelp()
        {
            AppStateChange appStateChange = new AppStateChange()
            {
                AppId = AppId,
                StateName = nameof(HelpScreenController),
                Data = new HelpScreenData
                {
                    Labels = new[]
                    {
                        ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_SupportText)
                    }
                },
                Level = UiLevel.Blocking
            };

            PushMessage(appStateChange);
        }

        /// <summary>
        /// Two labels here give the help screen two slides that the user steps through with Left
        /// and Right.
        /// </summary>
        void OpenRegisterHelp()
        {
            AppStateChange appStateChange = new AppStateChange()
            {
                AppId = AppId,
                StateName = nameof(HelpScreenController),
                Data = new HelpScreenData
                {
                    Labels = new[]
                    {
                        ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_AuthorizationError1),
                        ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_AuthorizationError2)
                    }
                },
                Level = UiLevel.Blocking
            };

            PushMessage(appStateChange);
        }
    }
}
