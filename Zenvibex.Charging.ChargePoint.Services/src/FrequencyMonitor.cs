/*
 * Watches grid frequency readings and turns sustained under-frequency into charging current
 * limits. The constructor creates one FrequencyMonitoringWorkflow per configured limit, ordered by
 * output current. It also starts a background thread that sleeps until the earliest workflow
 * deadline or until CheckFrequency posts a reading. On a reading, every workflow is fed a low or
 * OK trigger; on a timeout, only the workflow whose deadline passed is advanced. Workflows report
 * restrictions through events. The monitor keeps the active restrictions and raises
 * FrequencyControlInternalEvent only when the lowest active current changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Services
{
    using Settings;
    using Drivers;

    internal class FrequencyMonitor : IDisposable
    {
        public event EventHandler<FrequencyControlEventArgs> FrequencyControlInternalEvent;

        private readonly List<FrequencyMonitoringWorkflow> _frequencyMonitorWorkflows = new List<FrequencyMonitoringWorkflow>();
        private readonly IThreadWrapper _thread;
        private readonly object _currentRestrictionsLock = new object();
        private readonly Stopwatch _sw = new Stopwatch();

        private readonly List<Restriction> _currentRestrictions = new List<Restriction>();

        /// <summary>
        /// Auto-reset: several readings arriving before the thread wakes collapse into one wake-up,
        /// and only the last stored frequency is evaluated.
        /// </summary>
        private readonly AutoResetEvent _notify = new AutoResetEvent(false);
        private readonly object _frequencyLock = new object();
        private float _frequency;

        private volatile bool _isAlive = true;

        public FrequencyMonitor(IThreadCreator threadCreator)
        {
            var frequencyControlLimits = ChargePointSettingsProvider.Settings.PowerManagement.FrequencyControl.Limits
                .ToArray();
            // With no limits, neither workflows nor a thread exist, so readings passed to
            // CheckFrequency are stored but never evaluated.
            if (frequencyControlLimits.Length == 0)
            {
                return;
            }

            // Ascending OutputCurrent fixes each workflow's level index, so level 0 is the limit
            // with the smallest current.
            Array.Sort(frequencyControlLimits,
                (a, b) => a.OutputCurrent - b.OutputCurrent);

            for (var i = 0; i < frequencyControlLimits.Length; i++)
            {
                var frequencyControlLimit = frequencyControlLimits[i];
                // The stopwatch has not started yet, so each workflow's first deadline is one day
                // from zero.
                var fmw = new FrequencyMonitoringWorkflow(i, frequencyControlLimit, _sw.Elapsed);
                fmw.ApplyCurrentRestrictionEvent += OnApplyCurrentRestriction;
                fmw.RemoveCurrentRestrictionEvent += OnRemoveCurrentRestriction;
                _frequencyMonitorWorkflows.Add(fmw);
            }

            _sw.Start();
            _thread = threadCreator.StartBackgroundThread("frequency monitor", Main);
        }

        ~FrequencyMonitor()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Clearing _isAlive before signalling lets Main wake, see the flag and return, and
            // only then does Join wait for it.
            if (_thread != null && _isAlive)
            {
                _isAlive = false;
                _notify.Set();
                _thread.Join();
            }

            if (disposing)
            {
                _sw.Stop();
            }
        }

        private void Main()
        {
            float? freq = null;

            var now = _sw.Elapsed;
            while (true)
            {
                // With several limits, only this earliest-deadline workflow is advanced when the
                // wait times out.
                var wfr = _frequencyMonitorWorkflows.OrderBy(w => w.WaitTill).First();
                // The deadline is compared with the time taken after the previous pass; a deadline
                // already passed gives a zero wait and an immediate timeout.
                var sleepTime = wfr.WaitTill - now;
                if (sleepTime < TimeSpan.Zero)
                {
                    sleepTime = TimeSpan.Zero;
                }

                var notifySet = _notify.WaitOne(sleepTime);
                if (_isAlive == false)
                {
                    return;
                }

                // freq is assigned whenever notifySet is true, so freq.Value below is set whenever
                // it is used.
                if (notifySet)
                {
                    lock (_frequencyLock)
                    {
                        freq = _frequency;
                    }
                }

                now = _sw.Elapsed;

                if (notifySet)
                {
                    foreach (var frequencyMonitoringWorkflow in _frequencyMonitorWorkflows)
                    {
                        var trigg = frequencyMonitoringWorkflow.CheckFrequency(freq.Value);
                        frequencyMonitoringWorkflow.Apply(trigg, now);
                    }
                }
                else
                {
                    // A null trigger tells the workflow that its own deadline has elapsed.
                    wfr.Apply(null, now);
                }
            }
        }

        public void CheckFrequency(float frequency, DataQuality dataQuality)
        {
            var frequencyControlSettings = ChargePointSettingsProvider.Settings.PowerManagement.FrequencyControl;
            // When frequency control is disabled, the reading is dropped and the thread is not
            // woken.
            if (!frequencyControlSettings.IsEnabled)
            {
                return;
            }

            lock (_frequencyLock)
            {
                _frequency = frequency;
            }

            _notify.Set();
        }

        #region Frequency control event handling

        /// <summary>
        /// Raises, when one of the monitoring workflows requests the application
        /// of restricted frequency control current.
        /// </summary>
        /// <param name="sender">Source of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void OnApplyCurrentRestriction(object sender, ApplyCurrentRestrictionEventArgs e)
        {

            // The minimum is taken before the new entry is added, so the event fires only if the
            // new current is below every active one; with 16 active, a new 10 raises 10 and a new
            // 20 raises nothing.
            int? min = null;
            lock (_currentRestrictionsLock)
            {
                if (_currentRestrictions.Count > 0)
                {
                    min = _currentRestrictions.Min(r => r.Current);
                }

                _currentRestrictions.Add(new Restriction()
                {
                    Current = e.Current,
                    Level = e.Level
                });
            }

            if ((min == null) || (e.Current < min))
            {
                FrequencyControlInternalEvent?.Invoke(this,
                        new FrequencyControlEventArgs() { CurrentCurrentRestriction = e.Current });
            }
        }


        /// <summary>
        /// Raises, when one of the monitoring workflows requests the release
        /// of currently restricted frequency control current.
        /// </summary>
        /// <param name="sender">Source of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void OnRemoveCurrentRestriction(object sender, RemoveCurrentRestrictionEventArgs e)
        {
            int removed;
            int? min = null;
            lock (_currentRestrictionsLock)
            {
                // Restrictions are matched by level; a level with no active entry is ignored.
                var index = _currentRestrictions.FindIndex(r => r.Level == e.Level);
                if (index < 0)
                {
                    return;
                }

                removed = _currentRestrictions[index].Current;
                _currentRestrictions.RemoveAt(index);

                if (_currentRestrictions.Count > 0)
                {
                    min = _currentRestrictions.Min(r => r.Current);
                }
            }

            // The event fires only when the removed entry was below all remaining ones and reports
            // the new minimum, or null when none remain; with 10 and 16 active, removing 10 raises
            // 16 and removing 16 raises nothing.
            if ((min == null) || (removed < min))
            {
                FrequencyControlInternalEvent?.Invoke(this,
                        new FrequencyControlEventArgs() { CurrentCurrentRestriction = min });
            }
        }
        #endregion

        struct Restriction
        {
            public int Current;
            public int Level;
        }
    }

    public class FrequencyControlEventArgs : EventArgs
    {
        /// <summary>
        /// Null means no frequency restriction is active.
        /// </summary>
        public int? CurrentCurrentRestriction;
    }

}
