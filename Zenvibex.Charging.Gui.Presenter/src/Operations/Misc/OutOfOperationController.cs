/*
 * Shows the out-of-operation screen: an error background and cross icon with one title label, a
 * help button whose page shows the support text with the configured contact, and OpenScreenSaver
 * as the timeout action.
 */
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Misc
{
    internal class OutOfOperationController : MinimalScreenController
    {

        public OutOfOperationController(ScreenControllerParams args) : base(args)
        {
            Screen = new ScreenDefinition("g7/error", "g7/cross", new[]
            {
                new Label
                {
                    GetText = c => c.Messages.ScreenSaver_OutOfOperation,
                    Style = FontStyle.Title
                }
            }, ButtonFlags.Help);
            TimeoutAction = OpenScreenSaver;
        }

        protected override HelpScreenData GetHelpScreenData()
        {
            HelpScreenData data = new HelpScreenData();
            data.Labels = new[]
            {
                new Label
                {
                    // A null support text becomes an empty template, since string.Format throws on
                    // a null format string.
                    GetText = c => string.Format(c.Messages.Help_SupportText ?? "",
                        GuiSettingsProvider.Settings.Authorization.SupportContact)
                }
            };
            return data;
        }
    }
}
