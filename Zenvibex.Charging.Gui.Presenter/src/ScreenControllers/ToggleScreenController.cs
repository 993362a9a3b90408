/*
 * Base for screens made of several slides: Initialise stores the list, shows the first slide and
 * maps the blank action to start a 30 ms timer that moves one slide per tick toward the far end.
 * From the first slide it moves forward, from the last it moves back, and the action does nothing
 * on a middle slide. System.Timers.Timer raises Elapsed on a thread-pool thread, so slide changes
 * happen under _transitionLock.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    internal abstract class ToggleScreenController : MinimalScreenController
    {
        protected IList<ScreenDefinition> Screens;
        private readonly Timer _transitionTimer = new Timer(30);
        private readonly object _transitionLock = new object();
        private int _transitionStep;
        private int _slideIndex;

        protected ToggleScreenController(ScreenControllerParams args) : base(args)
        {
            _transitionTimer.Elapsed += OnAnimationTick;
        }

        protected void Initialise(IList<ScreenDefinition> screens)
        {
            Screens = screens;
            // First throws InvalidOperationException on an empty list, so at least one screen is
            // required.
            Screen = Screens.First();
            MapBlank(() =>
            {
                if (_slideIndex == 0)
                {
                    _transitionStep = 1;
                }
                else if (_slideIndex == Screens.Count - 1)
                {
                    _transitionStep = -1;
                }
                else
                {
                    return;
                }
                _transitionTimer.Start();
            });
        }

        /// <summary>
        /// Example with three screens starting at slide 0: ticks move to 1 and then 2, and the
        /// third tick sees the last index and stops the timer, about 90 ms in all; with one screen
        /// the first tick stops at once.
        /// </summary>
        private void OnAnimationTick(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            lock (_transitionLock)
            {
                switch (_transitionStep)
                {
                    case -1 when _slideIndex == 0:
                        _transitionTimer.Stop();
                        break;
                    case -1:
                        _slideIndex += _transitionStep;
                        Screen = Screens[_slideIndex];
                        break;
                    case 1 when _slideIndex == Screens.Count - 1:
                        _transitionTimer.Stop();
                        break;
                    case 1:
                        _slideIndex += _transitionStep;
                        Screen = Screens[_slideIndex];
                        break;
                }
            }
            Render();
        }
    }
}
