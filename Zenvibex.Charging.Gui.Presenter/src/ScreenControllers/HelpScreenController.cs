/*
 * The help popup turns each label of its HelpScreenData payload into one slide. Labels whose text
 * is null in the current culture get no slide. The template depends on the renderer's charge point
 * model. Every slide offers only BackFromPopup, which closes the popup's level.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    class HelpScreenController : CarouselScreenController
    {
        /// <summary>
        /// The base gets null screens so that it adds nothing. The slides are added by the
        /// SetScreens call at the end of this constructor.
        /// </summary>
        public HelpScreenController(ScreenControllerParams args)
            : base(args, null)
        {
            // Any other payload type, or no payload, throws. The message names the payload's type.
            if (!(args.Payload is HelpScreenData helpScreen))
                throw new ArgumentException($"Cannot initialize {nameof(HelpScreenController)} with {args.Payload?.GetType().Name}");

            List<ScreenDefinition> definitions = new List<ScreenDefinition>();
            Culture culture = CultureProvider.Current;

            
            foreach (Label label in helpScreen.Labels)
            {
                // The text is checked once, in the culture active at construction. A label with no
                // GetText, or one that returns null, is skipped.
                if (label.GetText?.Invoke(culture) != null)
                {
                    ScreenDefinition definition = new ScreenDefinition(
                        Renderer.Model == ChargePointModel.G6P ? "g6p/plain" : "g7/plain",
                        null,
                        new[] { label },
                        ButtonFlags.BackFromPopup
                    );
                    definitions.Add(definition);
                }
            }

            SetScreens(definitions);
        }
    }
}
