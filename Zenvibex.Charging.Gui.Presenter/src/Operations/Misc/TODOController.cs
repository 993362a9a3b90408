/*
 * Placeholder controller showing a plain screen with no buttons, titled "Implement" above the
 * runtime type name, so a subclass shows its own name.
 */
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Misc
{
    class TODOController : MinimalScreenController
    {
        public TODOController(ScreenControllerParams args) : base(args)
        {
            Screen = new ScreenDefinition(
                "g7/plain", null,
                new Label[]
                {
                    new Label()
                    {
                        GetText = c => "Implement\n" + GetType().Name, Style = FontStyle.Title
                    },
                }, ButtonFlags.None);
        }
    }
}
