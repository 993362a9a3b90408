/*
 * A list of screen definitions is shown one at a time. Left and Right step backwards and forwards
 * and wrap around at both ends. An optional recurring timer advances to the next slide on its own,
 * and it is restarted after each manual step. ScreensLock guards the list and the current index,
 * which the button actions, the timer action and SetScreens all change. Render stamps the current
 * definition with its carousel position and the arrow buttons before it draws it.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    class CarouselScreenController : ScreenController
    {
        /// <summary>
        /// Hold this lock while reading or changing Screens or ScreenIndex together.
        /// </summary>
        protected readonly object ScreensLock = new object();
        protected readonly List<ScreenDefinition> Screens = new List<ScreenDefinition>();
        protected int ScreenIndex;
        readonly ScreenControllerTimer _nextSlideTimer;

        protected CarouselScreenController(ScreenControllerParams args,
            IEnumerable<ScreenDefinition> screens,
            TimeSpan? slideTimeout = null)
            : base(args)
        {

            SetScreens(screens);

            // Without a slideTimeout there is no timer, and each later _nextSlideTimer?. call does
            // nothing. With one, NextSlide runs every interval.
            _nextSlideTimer = slideTimeout == null ? null 
                : CreateTimer(slideTimeout.Value, NextSlide, true);

            Map(ButtonFlags.Left, () =>
            {
                lock (ScreensLock)
                {
                    // Count is added before subtracting so the modulo never goes negative. For
                    // example, index 0 of 3 slides gives (0 + 3 - 1) % 3 = 2, the last slide.
                    ScreenIndex = (ScreenIndex + Screens.Count - 1) % Screens.Count;
                }

                Render();
                // After a manual step, the next automatic advance waits a full interval again.
                _nextSlideTimer?.Restart();
            });

            Map(ButtonFlags.Right, () =>
            {
                lock (ScreensLock)
                {
                    ScreenIndex = (ScreenIndex + 1) % Screens.Count;
                }

                Render();
                _nextSlideTimer?.Restart();
            });
        }

        public override void Activate()
        {
            base.Activate();
            _nextSlideTimer?.Restart();
        }

        protected override void Render()
        {
            ScreenDefinition screenDefinition;
            lock (ScreensLock)
            {
                // An index outside the list, as with an empty list, draws nothing.
                if (ScreenIndex < 0 || ScreenIndex >= Screens.Count)
                    return;

                int count = Screens.Count;
                int index = ScreenIndex;
                screenDefinition = Screens[ScreenIndex];

                // The shared definition object is changed in place. With one slide, the arrows are
                // removed and the carousel fields are zeroed. With three slides on the second one,
                // CarouselIndex is 1 and CarouselSize is 3.
                if (Screens.Count <= 1)
                {
                    screenDefinition.Buttons &= ~(ButtonFlags.Left | ButtonFlags.Right);
                    screenDefinition.CarouselIndex = 0;
                    screenDefinition.CarouselSize = 0;
                }
                else
                {
                    screenDefinition.Buttons |= ButtonFlags.Left | ButtonFlags.Right;
                    screenDefinition.CarouselIndex = index;
                    screenDefinition.CarouselSize = count;
                }
            }
            
            // The drawing happens after the lock is released, using the definition chosen inside
            // it.
            Render(screenDefinition);
        }

        protected override HelpScreenData GetHelpScreenData()
        {
            return null;
        }

        /// <summary>
        /// Screens are appended to the list, not swapped in, and the index goes back to 0. A null
        /// argument changes nothing, which lets subclasses pass null to the constructor and fill
        /// the list later.
        /// </summary>
        protected void SetScreens(IEnumerable<ScreenDefinition> screens)
        {
            if (screens == null)
                return;

            lock (ScreensLock)
            {
                ScreenIndex = 0;
                Screens.AddRange(screens);
            }
        }

        protected void NextSlide()
        {
            lock (ScreensLock)
            {
                ScreenIndex = (ScreenIndex + 1) % Screens.Count;
            }
            Render();
        }

        /// <summary>
        /// This reads without taking ScreensLock. With 3 slides, it is true only at index 2.
        /// </summary>
        protected bool IsLastSlide()
        {
            return ScreenIndex + 1 == Screens.Count;
        }
    }
}
