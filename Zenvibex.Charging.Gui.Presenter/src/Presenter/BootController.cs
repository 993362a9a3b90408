/*
 * Picks the boot screen by charge point model: Instinct gets the bare g7/boot image, while every
 * other model gets the g6p plain background with a loading title placed in an explicit rectangle.
 */
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;
using ChargePointModelProvider = Zenvibex.Charging.Common.ChargePointModelProvider;

namespace Zenvibex.Charging.Gui.Presenter.Presenter
{
    internal class BootController : MinimalScreenController
    {
        public BootController(ScreenControllerParams args) : base(args)
        {
            // Any model value other than Instinct takes the default branch.
            switch (ChargePointModelProvider.Model)
            {
                case Zenvibex.Charging.Common.ChargePointModel.Instinct:
                    Screen = new ScreenDefinition("g7/boot");
                    break;

                default:
                    Screen = new ScreenDefinition("g6p/plain", null, new[]
                    {
                        new Label
                        {
                            // This label sets its own Rect instead of leaving the position unset
                            // as the Instinct screen does.
                            Rect = new Rect(20, 200, 760, 80),
                            GetText = c => c.Messages.Duo_Loading,
                            Style = FontStyle.Title
                        }
                    });
                    break;
            }
        }
    }
}
