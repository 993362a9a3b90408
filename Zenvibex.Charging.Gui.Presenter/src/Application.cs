/*
 * Keeps one screen controller per UI level for a single app and decides which one is shown.
 * Incoming state changes create controllers through the factory and store them in that level's
 * slot, deactivating whatever held it before. The visible controller is the one in the highest
 * occupied slot, and ShowTopController hands it to the renderer. Controllers that can go back keep
 * a link to the controller they replaced, so LoadPreviousController can restore it. The
 * screen-saver methods also switch the backlight.
 */
using System;
using System.Linq;
using CommandLine;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter
{
    internal class Application
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly IRenderer _renderer;
        private readonly IScreenControllerFactory _screenControllerFactory;
        public bool IsRebootControllerCalled;

        /// <summary>
        /// One slot per UiLevel value, indexed by the value cast to int, so levels are expected to
        /// run from 0 to count-1.
        /// </summary>
        private readonly ScreenController[] _screenControllers =
            new ScreenController[Enum.GetValues(typeof(UiLevel)).Length];

        public AppId Id { get; }

        public Application(AppId id, IRenderer renderer, IScreenControllerFactory screenControllerFactory)
        {
            _renderer = renderer;
            _screenControllerFactory = screenControllerFactory;
            Id = id;
            _log.Info($"Starting app {Id}");
        }

        /// <summary>
        /// Highest-index non-null slot, or null when no level holds a controller.
        /// </summary>
        public ScreenController VisibleController =>
            _screenControllers.Where(c => c != null).LastOrDefault();

        public void HandleAppStateChange(AppStateChange appMessage)
        {
            // A repeat of the state already held at that level is ignored, so the existing
            // controller keeps its data and its back-link.
            if (_screenControllers[(int)appMessage.Level]?.StateName == appMessage.StateName)
            {
                // do not recreate state
                return;
            }

            var screenController = _screenControllerFactory.Create(appMessage.StateName, appMessage.Level, appMessage.AppId, appMessage.Data);
            // Storing the controller does not activate it; callers show it through
            // ShowTopController.
            Add(appMessage.Level, screenController);

            if (screenController.IsRebootController)
            {
                // Set here and not cleared anywhere in this class.
                IsRebootControllerCalled = true;
            }
        }

        public void ShowScreenSaver()
        {
            var screenSaverController = _screenControllerFactory.Create(
                "ScreenSaverController",
                UiLevel.ScreenSaverLayer,
                Id,
                new ScreenSaverData());
            Add(UiLevel.ScreenSaverLayer, screenSaverController);

            // The screen saver is activated only if its level is the highest occupied slot.
            ShowTopController();

            if (GuiSettingsProvider.Settings.Gui.ScreenSaverBacklightMode == BacklightMode.Blinks)
            {
                Backlight.SetBlinking();
            }
            else
            {
                Backlight.SetOff();
            }
        }

        public void HideScreenSaver()
        {
            var screenSaverController = _screenControllers[(int)UiLevel.ScreenSaverLayer];
            if (screenSaverController == null)
            {
                return;
            }

            // The slot is cleared before deactivation, and nothing else is activated here; a later
            // ShowTopController call is needed to bring the level underneath back.
            _screenControllers[(int)UiLevel.ScreenSaverLayer] = null;
            screenSaverController.Deactivate();
            Backlight.SetOn();
        }

        public void CloseLevel(UiLevel level)
        {
            _screenControllers[(int)level]?.Deactivate();
            _screenControllers[(int)level] = null;
        }

        public void LoadPreviousController(string currentState, UiLevel level)
        {
            var screenController = _screenControllers[(int)level];
            // Only acts while the level still shows currentState, so a late request for an older
            // state does nothing.
            if (screenController == null || screenController.StateName != currentState)
            {
                return;
            }

            if (screenController is ICanGoBack cgb)
            {
                // The previous controller may be null, which empties the level; it is not
                // activated here.
                _screenControllers[(int)level] = cgb.PreviousController;
                screenController.Deactivate();
            }
            else
            {
                _log.Error("Cannot return to previous controller from " + screenController.StateName);
            }
        }

        public void Close()
        {
            _log.Info($"Closing app {Id}");

            // Controllers are deactivated but left in their slots.
            foreach (var screenController in _screenControllers)
            {
                screenController?.Deactivate();
            }
        }

        public void ShowTopController()
        {
            var newController = VisibleController;
            if (newController == null)
            {
                return;
            }

            if (_renderer.ActiveScreenController != newController)
            {
                // The outgoing controller is deactivated only when it differs; Activate is still
                // called again when the same controller is re-shown.
                _renderer.ActiveScreenController?.Deactivate();
            }

            _renderer.ActiveScreenController = newController;
            newController.Activate();
        }

        private void Add(UiLevel level, ScreenController newController)
        {
            var oldController = _screenControllers[(int)level];
            oldController?.Deactivate();

            if (newController is ICanGoBack cgb)
            {
                // Links the replaced controller, possibly null, so going back restores it; it was
                // already deactivated above.
                cgb.PreviousController = oldController;
            }

            _screenControllers[(int)level] = newController;
        }
    }
}
