/*
 * Shows the authorization-expired error as a plain screen with a title, Back and Help. The Help
 * content comes from the GetHelpScreenData override of the AuthErrorController base.
 */
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Authorization
{
    class Auth_AuthorizationExpiredController : AuthErrorController
    {
        public Auth_AuthorizationExpiredController(ScreenControllerParams args) : base(args)
        {
            Screen = new ScreenDefinition(
                "g7/plain",
                null,
                new Label[]
                {
                    new Label
                    {
                        GetText = c => c.Messages.AuthExpired,
                        Style = FontStyle.Title
                    }
                },
                ButtonFlags.Back | ButtonFlags.Help
            );
        }

        /// <summary>
        /// Supplies two help labels built by ScreenMessagesHelper; the array order is the order in
        /// which they are listed.
        /// </summary>
        protected override HelpScreenData GetHelpScreenData()
        {
            HelpScreenData helpScreenData = new HelpScreenData();

            helpScreenData.Labels = new Label[] {
                ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_AuthorizationExpired1),
                ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_AuthorizationExpired2)
            };

            return helpScreenData;
        }
    }
}
