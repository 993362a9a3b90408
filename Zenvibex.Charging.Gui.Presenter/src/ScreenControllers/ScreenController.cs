/*
 * All screen controllers share this base state: app id, UI level, state name, renderer,
 * communication handler and the shared UI message queue from ScreenControllerParams. Subclasses
 * map button flags or label ids to actions. ProcessUiEvent runs the matching action on touch-down,
 * but only after a screen has been rendered. Navigation works only by posting messages to the
 * queue: close, back, help, language change and transitions. Timers belong to the controller and
 * are indexed by their position, so TimerElapsed messages can be routed back through
 * ProcessTimerElapsed. Activate starts the inactivity timer and draws; Deactivate stops every
 * timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;

#pragma warning disable 0414 //field assigned but never used

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    abstract class ScreenController
    {
        /// <summary>
        /// An event key holds either a button flag or a label id. The default value (None, 0) is
        /// the blank key, used for touches that hit neither a button nor a label with a non-zero
        /// id.
        /// </summary>
        readonly struct EventKey : IEquatable<EventKey>
        {
            readonly ButtonFlags _buttonFlags;
            readonly int _labelId;

            public EventKey(ButtonFlags button)
            {
                _buttonFlags = button;
                _labelId = 0;
            }

            public EventKey(int labelId)
            {
                _buttonFlags = ButtonFlags.None;
                _labelId = labelId;
            }

            public bool Equals(EventKey other)
            {
                return _buttonFlags == other._buttonFlags
                       && _labelId == other._labelId;
            }

            public override bool Equals(object obj)
            {
                return obj is EventKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                // The hash uses the same two fields as Equals, so equal keys land in the same
                // dictionary bucket.
                return HashCode.Combine((int)_buttonFlags, _labelId);
            }
        }

        static readonly ILogger _log = LoggerFactory.CreateLogger();

        public readonly string StateName;
        public readonly AppId AppId;
        public readonly UiLevel Level;
        public bool IsRebootController;

        protected readonly IRenderer Renderer; 
        protected readonly CommHandler CommHandler;
        protected readonly BlockingCollection<UiMessage> UiMessages; 
        /// <summary>
        /// This stays null until the first Render call. ProcessUiEvent drops every event until
        /// then.
        /// </summary>
        protected RenderRequest LastRenderRequest = null;
        protected bool IsActive;

        readonly Dictionary<EventKey, Action> _eventToAction = new Dictionary<EventKey, Action>();
        readonly List<ScreenControllerTimer> _timers = new List<ScreenControllerTimer>();
        /// <summary>
        /// A null TimeoutAction means no inactivity timer is created. A null Timeout falls back to
        /// the ScreenSaverTimeout setting.
        /// </summary>
        protected Action TimeoutAction;
        protected TimeSpan? Timeout;
        ScreenControllerTimer _timeoutTimer = null;

        protected ScreenController(ScreenControllerParams args)
        {
            StateName = args.StateName;
            Level = args.Level;
            AppId = args.AppId;
            Renderer = args.Renderer;
            CommHandler = args.CommHandler;
            UiMessages = args.UiMessages;

            // These are default mappings. A subclass replaces one by calling Map with the same
            // key, because the dictionary indexer overwrites the entry.
            Map(ButtonFlags.Back, Back);
            Map(ButtonFlags.BackFromPopup, BackFromPopup);
            Map(ButtonFlags.Help, Help);
            Map(ButtonFlags.ChangeLanguage, ChangeLanguage);
        }

        /// <summary>
        /// CloseLevel closes this controller's whole level. BackFromPopup posts the same message
        /// but is virtual, so subclasses can change it.
        /// </summary>
        protected void Close()
        {
            PushMessage(new CloseLevel
            {
                AppId = AppId, 
                LevelToClose = Level
            });
        }

        protected void Back()
        {
            PushMessage(new LoadPreviousController
            {
                AppId = AppId,
                Level = Level,
                CurrentStateName = StateName
            });
        }

        protected virtual void BackFromPopup()
        {
            PushMessage(new CloseLevel
            {
                AppId = AppId,
                LevelToClose = Level
            });
        }

        /// <summary>
        /// A controller whose GetHelpScreenData returns null only logs an error. No help screen
        /// opens.
        /// </summary>
        protected void Help()
        {
            var helpScreenData = GetHelpScreenData();
            if (helpScreenData == null)
            {
                _log.Error("Help was triggered on screen {0}, but there is no definition of help screen.", new object[] { StateName });
                return;
            }
            
            PushMessage(new AppStateChange
            {
                AppId = AppId, 
                StateName = nameof(HelpScreenController), 
                Data = helpScreenData,
                Level = UiLevel.Blocking
            });
        }

        protected void ChangeLanguage()
        {
            PushMessage(new AppStateChange
            {
                AppId = AppId,
                StateName = nameof(LanguageScreenController),
                Level = UiLevel.Blocking
            });
        }

        protected void OpenScreenSaver()
        {
            if (!UiMessages.IsAddingCompleted)
            {
                UiMessages.Add(new ScreenSaverOn
                {
                    AppId = AppId,
                    SenderLevel = Level,
                    SenderStateName = StateName
                });
            }
        }

        protected void CloseScreenSaver()
        {
            if (!UiMessages.IsAddingCompleted)
            {
                UiMessages.Add(new ScreenSaverOff
                {
                    AppId = AppId
                });
            }
        }

        /// <summary>
        /// A null definition is ignored and leaves the previous LastRenderRequest in place. The
        /// request carries this controller along with the screen.
        /// </summary>
        protected void Render(ScreenDefinition screenDefinition)
        {
            if (screenDefinition == null)
                return;

            LastRenderRequest = new RenderRequest
            {
                AppId = AppId,
                ScreenController = this,
                Screen = screenDefinition
            };

            Renderer.Render(LastRenderRequest);
        }

        protected void Map(ButtonFlags button, Action action)
        {
            EventKey key = new EventKey(button);
            _eventToAction[key] = action;
        }

        protected void Map(int labelId, Action action)
        {
            EventKey key = new EventKey(labelId);
            _eventToAction[key] = action;
        }

        /// <summary>
        /// The blank action runs for touches whose event has no button flag and a label id of 0.
        /// </summary>
        protected void MapBlank(Action action)
        {
            EventKey key = default;
            _eventToAction[key] = action;
        }

        protected void MapToTransition(ButtonFlags button, string stateName, UiLevel level, GuiTriggerData payload = null)
        {
            EventKey key = new EventKey(button);
            _eventToAction[key] = () => TransitionTo(stateName, level, payload);
        }

        protected void MapToTransition(int labelId, string stateName, UiLevel level, GuiTriggerData payload = null)
        {
            EventKey key = new EventKey(labelId);
            _eventToAction[key] = () => TransitionTo(stateName, level, payload);
        }

        protected void MapBlankToTransition(string stateName, UiLevel level, GuiTriggerData payload = null)
        {
            EventKey key = default;
            _eventToAction[key] = () => TransitionTo(stateName, level, payload);
        }

        protected bool Unmap(ButtonFlags button)
        {
            EventKey key = new EventKey(button);
            return _eventToAction.Remove(key);
        }

        protected bool Unmap(int labelId)
        {
            EventKey key = new EventKey(labelId);
            return _eventToAction.Remove(key);
        }

        protected bool UnmapBlank()
        {
            return _eventToAction.Remove(default);
        }

        /// <summary>
        /// The trigger goes to the communication handler with IsInternal set. It is not posted to
        /// the UI message queue.
        /// </summary>
        protected void SendTrigger(GuiTrigger trigger)
        {
            CommHandler.Notify(AppId, new GuiTriggerEvent(trigger)
            {
                IsInternal = true
            });
        }

        /// <summary>
        /// Messages are dropped silently once the queue has been marked complete for adding.
        /// </summary>
        protected void PushMessage(UiMessage message)
        {
            if (!UiMessages.IsAddingCompleted)
            {
                UiMessages.Add(message);
            }
        }

        protected void TransitionTo(string stateName, UiLevel level, GuiTriggerData payload = null)
        {
            PushMessage(new AppStateChange
            {
                AppId = AppId,
                StateName = stateName,
                Level = level,
                Data = payload
            });
        }

        public void ProcessUiEvent(UiEvent uiEvent)
        {
            if (LastRenderRequest == null)
            {
                _log.Verbose("Received UiEvent that doesn't belong to last render id:\n{0}", new object[] { JsonHelper.Serialize(uiEvent) });
                return;
            }

            _log.Verbose("Got UiEvent {0}", new object[] { JsonHelper.Serialize(uiEvent) });

            if (uiEvent.Event.Kind == EventKind.TouchDown)
            {
                // Any touch-down restarts the inactivity timer, even when no action is mapped to
                // it. Other event kinds do nothing.
                RestartTimeoutTimer();

                // A button flag takes priority over a label id. For example, a touch on label 3
                // with no flag looks up EventKey(3), and label 0 looks up the blank key.
                EventKey key = uiEvent.Event.ButtonFlag != ButtonFlags.None 
                    ? new EventKey(uiEvent.Event.ButtonFlag) 
                    : uiEvent.Event.LabelId == 0 ? default : new EventKey(uiEvent.Event.LabelId);

                if (_eventToAction.TryGetValue(key, out Action action))
                    action();
            }
        }

        /// <summary>
        /// A timer's index is its position in _timers. Timers are never removed, so indices stay
        /// valid for the controller's whole life.
        /// </summary>
        internal ScreenControllerTimer CreateTimer()
        {
            ScreenControllerTimer timer = new ScreenControllerTimer(_timers.Count, UiMessages, this);
            _timers.Add(timer);
            return timer;
        }

        internal ScreenControllerTimer CreateTimer(TimeSpan delay, Action action,
            bool recurring = false, bool useTimerThread = false)
        {
            ScreenControllerTimer timer = CreateTimer();
            timer.Set(delay, action, recurring, useTimerThread);
            return timer;
        }

        internal void ProcessTimerElapsed(TimerElapsed evt)
        {
            // TimerElapsed messages with an index outside the list are ignored.
            if (evt.TimerIdx < _timers.Count)
            {
                _timers[evt.TimerIdx]?.ProcessTimerElapsed(evt);
            }
        }

        void RestartTimeoutTimer()
        {
            if (TimeoutAction == null)
                return;

            // The first call creates a one-shot timer. Later calls restart it with the same
            // interval, which re-arms it even after it has already fired.
            if (_timeoutTimer == null)
            {
                _timeoutTimer = CreateTimer(Timeout ?? GuiSettingsProvider.Settings.Gui.ScreenSaverTimeout, TimeoutAction);
            }
            else
            {
                _timeoutTimer.Restart();
            }
        }

        protected abstract void Render();

        protected abstract HelpScreenData GetHelpScreenData();

        /// <summary>
        /// A second Activate does nothing. The timeout timer is armed before the screen is drawn.
        /// </summary>
        public virtual void Activate()
        {
            if (IsActive)
                return;

            Console.WriteLine("Activating {0}", GetType().Name);
            _log.Verbose("Activating {0}", new object[] { GetType().Name });
            IsActive = true;

            RestartTimeoutTimer();
            Render();
        }

        /// <summary>
        /// Timers stop even when the controller is not active. Only the timeout timer is re-armed
        /// by a later Activate; any other timer must be restarted by a subclass, as
        /// CarouselScreenController does.
        /// </summary>
        public void Deactivate()
        {
            if (IsActive)
            {
                Console.WriteLine("    Deactivating {0}", GetType().Name);
                _log.Verbose("Deactivating {0}", new object[] { GetType().Name });
            }

            IsActive = false;

            foreach (ScreenControllerTimer timer in _timers)
            {
                timer?.Stop();
            }
        }
    }
}
