/*
 * This popup lets the user pick a language from the first four cultures of CultureProvider, shown
 * as a 2x2 grid of language codes. The culture active when the popup opens is highlighted.
 * Touching a code switches to that culture and closes the popup's level. A missing culture shows
 * empty text, and touching it does nothing. Inactivity opens the screen saver.
 */
using Zenvibex.Charging.ChargePoint.Settings.Culture;

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    class LanguageScreenController : MinimalScreenController
    {
        public LanguageScreenController(ScreenControllerParams args)
            : base(args)
        {
            // The highlight is worked out once, here. It does not follow culture changes made
            // while the screen is open.
            Culture oldCulture = CultureProvider.Current;
            Culture culture0 = CultureProvider.Get(0);
            Culture culture1 = CultureProvider.Get(1);
            Culture culture2 = CultureProvider.Get(2);
            Culture culture3 = CultureProvider.Get(3);

            // The ?. operator stops a null culture from being dereferenced when its id is compared
            // with the active culture's id.
            bool isSelected0 = culture0?.Id == oldCulture.Id;
            bool isSelected1 = culture1?.Id == oldCulture.Id;
            bool isSelected2 = culture2?.Id == oldCulture.Id;
            bool isSelected3 = culture3?.Id == oldCulture.Id;

            Label[] labels =
            {
                new Label
                {
                    // The grid has columns at x 71 and 165 and rows at y 76 and 122, with every
                    // cell 85 by 40. Ids 1 to 4 match the Map calls below. Each GetText ignores
                    // its culture argument, so every code shows in its own language.
                    Rect = new Rect(71, 76, 85, 40),
                    GetText = c => culture0 == null ? "" : culture0.Messages.LangCode,
                    Style = FontStyle.Title,
                    Flags = isSelected0 ? LabelFlags.Selected : LabelFlags.None,
                    Colour = isSelected0 ? Colour.Black : Colour.White,
                    Id = 1
                },
                new Label
                {
                    Rect = new Rect(165, 76, 85, 40),
                    GetText = c => culture1 == null ? "" : culture1.Messages.LangCode,
                    Style = FontStyle.Title,
                    Flags = isSelected1 ? LabelFlags.Selected : LabelFlags.None,
                    Colour = isSelected1 ? Colour.Black : Colour.White,
                    Id = 2
                },
                new Label
                {
                    Rect = new Rect(71, 122, 85, 40),
                    GetText = c => culture2 == null ? "" : culture2.Messages.LangCode,
                    Style = FontStyle.Title,
                    Flags = isSelected2 ? LabelFlags.Selected : LabelFlags.None,
                    Colour = isSelected2 ? Colour.Black : Colour.White,
                    Id = 3
                },
                new Label
                {
                    Rect = new Rect(165, 122, 85, 40),
                    GetText = c => culture3 == null ? "" : culture3.Messages.LangCode,
                    Style = FontStyle.Title,
                    Flags = isSelected3 ? LabelFlags.Selected : LabelFlags.None,
                    Colour = isSelected3 ? Colour.Black : Colour.White,
                    Id = 4
                }
            };

            // The template here is always "g7/plain", whatever the renderer model.
            Screen = new ScreenDefinition("g7/plain", null, labels, ButtonFlags.BackFromPopup);

            // Timeout is not set, so the base timer falls back to the configured
            // ScreenSaverTimeout.
            TimeoutAction = OpenScreenSaver;

            // Label id n selects culture index n - 1. For a missing culture, the guard returns
            // before anything is set, and the screen stays open.
            Map(1, () =>
            {
                if (culture0 == null)
                    return;
                // The culture is set before the level closes.
                CultureProvider.Set(0);
                Close();
            });
            Map(2, () =>
            {
                if (culture1 == null)
                    return;
                CultureProvider.Set(1);
                Close();
            });
            Map(3, () =>
            {
                if (culture2 == null)
                    return;
                CultureProvider.Set(2);
                Close();
            });
            Map(4, () =>
            {
                if (culture3 == null)
                    return;
                CultureProvider.Set(3);
                Close();
            });
        }
    }
}
