/*
 * A System.Timers.Timer is wrapped here for one screen controller. When it fires on a pool thread,
 * it either runs the action right there or posts TimerElapsed to the UI message queue. A posted
 * message comes back through ScreenController.ProcessTimerElapsed to this class's
 * ProcessTimerElapsed, which runs the action on the thread that processes the queue. Both paths
 * check _isRunning under _lockTimer, so firings that arrive after Stop are discarded.
 */
using System;
using System.Collections.Concurrent;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    class ScreenControllerTimer
    {
        /// <summary>
        /// This is the timer's position in its controller's timer list, and TimerElapsed carries it
        /// back.
        /// </summary>
        readonly int _timerIdx;
        readonly BlockingCollection<UiMessage> _uiMessages;
        readonly ScreenController _screenController;
        System.Timers.Timer _timer;
        Action _onTimerElapsed = null;
        bool _timerActionOnTimerThread = false;
        /// <summary>
        /// This flag is cleared only by Stop. A one-shot timer that has fired keeps it true, so a
        /// TimerElapsed message still waiting in the queue runs its action.
        /// </summary>
        bool _isRunning = false;

        readonly object _lockTimer = new object();

        public ScreenControllerTimer(int timerIdx, BlockingCollection<UiMessage> uiMessages,
            ScreenController screenController)
        {
            _timerIdx = timerIdx;
            _uiMessages = uiMessages;
            _screenController = screenController;
        }

        public void Set(TimeSpan delay, Action onTimerElapsed,
            bool recurring = false, bool useTimerThread = false)
        {
            lock (_lockTimer)
            {
                // The underlying timer is created on the first Set and reused after that. The
                // Elapsed handler is attached only once.
                if (_timer == null)
                {
                    _timer = new System.Timers.Timer();
                    _timer.Elapsed += Timer_OnElapsed;
                }

                // The timer is stopped before it is reconfigured, so the old interval and action
                // cannot fire in between.
                _timer.Stop();

                _onTimerElapsed = onTimerElapsed;
                _timerActionOnTimerThread = useTimerThread;

                // For example, a 30-second delay becomes 30000 ms. With recurring false, AutoReset
                // is off and the timer fires once.
                _timer.Interval = delay.TotalMilliseconds;
                _timer.AutoReset = recurring;
                _isRunning = true;

                _timer.Start();
            }
        }

        /// <summary>
        /// This does nothing before the first Set. Otherwise the timer starts a full interval again
        /// with its existing settings.
        /// </summary>
        public void Restart()
        {
            lock (_lockTimer)
            {
                if (_timer != null)
                {
                    _timer.Stop();
                    _isRunning = true;
                    _timer.Start();
                }
            }
        }

        /// <summary>
        /// The action runs on the timer thread and posts the transition straight to the queue, at
        /// the controller's own level.
        /// </summary>
        public void SetTimedTransitionTo(string stateName, TimeSpan afterDelay)
        {
            Set(afterDelay, () =>
            {
                if (!_uiMessages.IsAddingCompleted)
                {
                    _uiMessages.Add(new AppStateChange
                    {
                        AppId = _screenController.AppId,
                        StateName = stateName,
                        Level = _screenController.Level
                    });
                }
            }, useTimerThread: true);
        }

        public void Stop()
        {
            lock (_lockTimer)
            {
                _isRunning = false;
                _timer?.Stop();
            }
        }

        void Timer_OnElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (_lockTimer)
            {
                // A firing that started before Stop took the lock is dropped here.
                if (!_isRunning)
                    return;

                if (_timerActionOnTimerThread)
                {
                    _onTimerElapsed?.Invoke();
                }
                else
                {
                    if (!_uiMessages.IsAddingCompleted)
                    {
                        _uiMessages.Add(new TimerElapsed
                        {
                            ScreenController = _screenController,
                            TimerIdx = _timerIdx
                        });
                    }
                }
            }
        }

        internal void ProcessTimerElapsed(TimerElapsed evt)
        {
            lock (_lockTimer)
            {
                // The flag is checked again because Stop may have run after the message was posted
                // and before it was processed.
                if (_isRunning)
                    _onTimerElapsed?.Invoke();
            }
        }
    }
}
