/*
 * Shows a fixed firmware-update screen with a title and a body text, both taken from the current
 * culture's messages; it sets no buttons and no timeout action.
 */
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Misc
{
    internal class RebootController : MinimalScreenController
    {
        public RebootController(ScreenControllerParams args) : base(args)
        {
            Screen = new ScreenDefinition("g7/plain", "g7/firmwareUpdate", new[]
            {
                new Label
                {
                    GetText = c => c.Messages.UpdateFirmwareTitle,
                    Style = FontStyle.Title
                },
                new Label{ GetText = c => c.Messages.UpdateFirmwareText }
            });
        }
    }
}
