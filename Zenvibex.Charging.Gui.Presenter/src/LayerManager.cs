/*
 * Routes UI messages from a shared bounded queue to per-application state and decides which
 * application's top controller is shown. ProcessUiMessages blocks on the queue and dispatches each
 * message by type to a handler. Most handlers look up or create the Application for the message's
 * AppId, update it, and re-show its top controller only if it is the visible one. The visible
 * application is simply the last entry in the application list, so the order of creation and
 * removal decides visibility. UI and timer events reach a screen controller only while the
 * renderer marks it active.
 */
using Zenvibex.Charging.Common.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter
{
    internal class LayerManager
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly IRenderer _renderer;
        private readonly BlockingCollection<UiMessage> _uiMessages;
        private readonly CommHandler _commHandler;
        /// <summary>
        /// Kept in creation order, and the last entry is the visible application. Only the handlers
        /// called from ProcessUiMessages touch this list, so it needs no lock as long as a single
        /// thread runs that loop.
        /// </summary>
        private readonly List<Application> _applications = new List<Application>();

        public LayerManager(IRenderer renderer, BlockingCollection<UiMessage> uiMessages, CommHandler commHandler)
        {
            _renderer = renderer;
            _uiMessages = uiMessages;
            _commHandler = commHandler;
        }

        public void ProcessUiMessages()
        {
            _log.Info("Started ProcessUiMessages.");
            // GetConsumingEnumerable blocks while the queue is empty. The loop ends only after
            // adding is completed and the queue is drained.
            foreach (UiMessage uiMessage in _uiMessages.GetConsumingEnumerable()) {
                try {
                    switch (uiMessage) {
                    case UiEvent uiEvent:                   HandleUiEvent(uiEvent); break;
                    case AppStateChange appStateChange:     HandleAppStateChange(appStateChange); break;
                    case AppGoodbye appGoodbye:             HandleAppGoodbye(appGoodbye); break;
                    case ScreenSaverOn screenSaverOn:       HandleScreenSaverOn(screenSaverOn); break;
                    case ScreenSaverOff screenSaverOff:     HandleScreenSaverOff(screenSaverOff); break;
                    case CloseLevel levelToClose:           HandleCloseLevel(levelToClose); break;
                    case LoadPreviousController previous:   HandleLoadPreviousController(previous); break;
                    case TimerElapsed timerElapsed:         HandleTimerElapsed(timerElapsed);                break;
                    default:                                _log.Warn($"Unsupported UiMessageType: {uiMessage.GetType()}"); break;
                }
                } catch (Exception e) {
                    // Catching each message separately keeps one failing handler from ending the
                    // loop. The error is logged and also printed in magenta, and the previous
                    // console color is restored afterwards.
                    _log.Error(e);
                    var backup = System.Console.ForegroundColor;
                    System.Console.ForegroundColor = ConsoleColor.Magenta;
                    System.Console.WriteLine(e.Message);
                    System.Console.ForegroundColor = backup;
                }
            }
            _log.Info("Finished ProcessUiMessages.");
        }

        private void HandleLoadPreviousController(LoadPreviousController message)
        {
            var application = GetOrAdd(message.AppId);
            application.LoadPreviousController(message.CurrentStateName, message.Level);

            // Only the visible application redraws. A hidden one keeps its updated controllers
            // until it is last in the list again.
            if (application == VisibleApplication)
                application.ShowTopController();
        }

        private void HandleCloseLevel(CloseLevel message)
        {
            var application = GetOrAdd(message.AppId);
            application.CloseLevel(message.LevelToClose);

            if (VisibleApplication == application)
                application.ShowTopController();
        }

        private void HandleScreenSaverOn(ScreenSaverOn message)
        {
            // Ignores requests from any application that is not on top.
            if (VisibleApplication.Id != message.AppId)
                return;

            var application = GetOrAdd(message.AppId);
            var controller = application.VisibleController;
            // A request from a controller that is no longer the visible one is stale and ignored.
            // Either its state name or its level no longer matching is enough to drop it.
            if (controller.StateName != message.SenderStateName || controller.Level != message.SenderLevel)
                return;
          

            application.ShowScreenSaver();
        }

        private void HandleScreenSaverOff(ScreenSaverOff message)
        {
            var application = GetOrAdd(message.AppId);

            application.HideScreenSaver();

            if (VisibleApplication == application)
                application.ShowTopController();
        }

        private void HandleAppStateChange(AppStateChange appMessage)
        {
            Application  application = GetOrAdd(appMessage.AppId);

            application.HandleAppStateChange(appMessage);
            // Any state change dismisses the screen saver before the top controller is shown
            // again.
            application.HideScreenSaver();

            // A state at a level below Navigational also closes the Navigational level before the
            // redraw.
            if (appMessage.Level < UiLevel.Navigational)
                application.CloseLevel(UiLevel.Navigational);

            if (application == VisibleApplication)
                application.ShowTopController();
        }

        private Application VisibleApplication
        {
            // Null while no application exists.
            get { return _applications.LastOrDefault(); }
        }

        private Application GetOrAdd(AppId appId)
        {
            // A new application is appended, so creating one also makes it the visible
            // application.
            Application application = _applications.FirstOrDefault(a => a.Id == appId);
            if (application == null) {
                application = ApplicationFactory.Create(appId, _renderer, _commHandler);
                _applications.Add(application);
            }

            return application;
        }

        private void HandleAppGoodbye(AppGoodbye appGoodbye)
        {
            Application application = _applications.FirstOrDefault(a => a.Id == appGoodbye.AppId);
            if (application == null)
                return;

            // An application whose reboot controller has been called is kept despite the goodbye.
            if (application.IsRebootControllerCalled)
                return;

            // Visibility is captured before removal, because removing the application makes the
            // previous entry the last one.
            bool isVisible = (application == VisibleApplication);

            application.Close();
            _applications.Remove(application);

            if (isVisible)
                VisibleApplication?.ShowTopController();
        }



        private void HandleUiEvent(UiEvent evt)
        {
            // Events from a controller that is no longer active are dropped with a warning, so a
            // replaced screen cannot act on input.
            if (_renderer.ActiveScreenController == evt.ScreenController)
                evt.ScreenController.ProcessUiEvent(evt);
            else
                _log.Warn("Received UiEvent for screen controller {0}:{1} that is currently inactive.", evt.ScreenController.AppId, evt.ScreenController.StateName);
        }

        private void HandleTimerElapsed(TimerElapsed evt)
        {
            // Same rule as HandleUiEvent, applied to timers that fire after their controller has
            // lost the screen.
            if (_renderer.ActiveScreenController == evt.ScreenController)
                evt.ScreenController.ProcessTimerElapsed(evt);
            else
                _log.Warn("Received TimerElapsedEvent for screen controller {0}:{1} that is currently inactive.", evt.ScreenController.AppId, evt.ScreenController.StateName);
        }
    }
}
