/*
 * Tracks one frequency-control limit through a timed state machine. The monitor calls Apply with a
 * trigger from CheckFrequency when a reading arrives, or with null when WaitTill has passed. Apply
 * then changes state, resets WaitTill and may raise the apply or remove event. A restriction is
 * applied only after the frequency has stayed low for StartAfter. It is released only after
 * StopAfter with no low reading plus a random delay of up to MaxRandomDelay.
 */
using System;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Services
{
    using Settings;

    internal class FrequencyMonitoringWorkflow
    {
        private readonly int _level;
        private readonly FrequencyControlLimit _limit;
        private FrequencyMonitoringState _state;
        /// <summary>
        /// Seeded from the current time and used only for the release delay.
        /// </summary>
        private readonly Random _random = new Random((int)DateTime.UtcNow.Ticks);

        /// <summary>
        /// Idle deadline: with nothing pending, the workflow times out once a day and simply
        /// re-arms.
        /// </summary>
        private static readonly TimeSpan LongTime = new TimeSpan(1, 0, 0, 0, 0); //1 day
        public TimeSpan WaitTill { get; private set; }

        public event EventHandler<ApplyCurrentRestrictionEventArgs> ApplyCurrentRestrictionEvent;
        public event EventHandler<RemoveCurrentRestrictionEventArgs> RemoveCurrentRestrictionEvent;

        public FrequencyMonitoringWorkflow(int level, FrequencyControlLimit limit, TimeSpan now)
        {
            _level = level;
            _limit = limit;
            WaitTill = now + LongTime;
        }

        public FrequencyMonitoringTrigger CheckFrequency(float frequency)
        {
            // The negated comparison makes a reading equal to the limit count as OK, and a NaN
            // reading too.
            if (!(frequency < _limit.LimitFrequency))
            {
                return FrequencyMonitoringTrigger.OkFrequency;
            }
            else
            {
                return FrequencyMonitoringTrigger.LowFrequency;
            }
        }

        void RaiseFrequency()
        {
            RemoveCurrentRestrictionEvent?.Invoke(this, new RemoveCurrentRestrictionEventArgs()
            { Level = _level });

        }

        void LowerFrequency()
        {
            ApplyCurrentRestrictionEvent?.Invoke(this,
                new ApplyCurrentRestrictionEventArgs
                {
                    Level = _level,
                    Current = _limit.OutputCurrent
                });
        }

        public TimeSpan Apply(FrequencyMonitoringTrigger? trigger, TimeSpan now)
        {
            switch (_state)
            {
                case FrequencyMonitoringState.FrequencyOk:
                    if (trigger != null)
                    {
                        if (trigger.Value == FrequencyMonitoringTrigger.LowFrequency)
                        {
                            _state = FrequencyMonitoringState.HStartRunning;
                            // Later low readings leave this deadline unchanged, so the frequency
                            // must stay low from the first low reading until StartAfter has
                            // passed.
                            WaitTill = now + _limit.StartAfter;
                        }
                    }
                    else
                    {
                        WaitTill = now + LongTime;
                    }
                    break;
                case FrequencyMonitoringState.HStartRunning:
                    if (trigger != null)
                    {
                        // A single OK reading before the start deadline cancels the pending
                        // restriction.
                        if (trigger.Value == FrequencyMonitoringTrigger.OkFrequency)
                        {
                            _state = FrequencyMonitoringState.FrequencyOk;
                            WaitTill = now + LongTime;
                        }
                    }
                    else
                    {
                        _state = FrequencyMonitoringState.HStopRunning;
                        WaitTill = now + _limit.StopAfter;
                        // The restriction is applied on entering the stop phase.
                        LowerFrequency();
                    }
                    break;
                case FrequencyMonitoringState.HStopRunning:
                    if (trigger != null)
                    {
                        switch (trigger.Value)
                        {
                            case FrequencyMonitoringTrigger.OkFrequency:
                                // OK readings leave the deadline alone, so StopAfter counts from
                                // the last low reading.
                                break;
                            case FrequencyMonitoringTrigger.LowFrequency:
                                WaitTill = now + _limit.StopAfter;
                                break;
                        }
                    }
                    else
                    {
                        // Uniform delay in [0, MaxRandomDelay); for example, a MaxRandomDelay of
                        // 60 s and NextDouble of 0.25 give 15 s.
                        var rdTime = new TimeSpan(
                            (long)(_limit.MaxRandomDelay.Ticks * _random.NextDouble()));

                        _state = FrequencyMonitoringState.RandomDelayRunning;
                        WaitTill = now + rdTime;
                    }
                    break;
                case FrequencyMonitoringState.RandomDelayRunning:
                    if (trigger != null)
                    {
                        if (trigger.Value == FrequencyMonitoringTrigger.LowFrequency)
                        {
                            // A low reading during the random delay returns to the stop phase with
                            // the restriction still applied.
                            _state = FrequencyMonitoringState.HStopRunning;
                            WaitTill = now + _limit.StopAfter;
                        }
                    }
                    else
                    {
                        _state = FrequencyMonitoringState.FrequencyOk;
                        WaitTill = now + LongTime;

                        // Only this transition releases the restriction.
                        RaiseFrequency();
                    }
                    break;
            }
            // Main reads WaitTill directly; the return value repeats it.
            return WaitTill;
        }
    }

    internal class ApplyCurrentRestrictionEventArgs : EventArgs
    {
        public int Level { get; set; }
        public int Current { get; set; }
    }

    internal class RemoveCurrentRestrictionEventArgs : EventArgs
    {
        public int Level { get; set; }
    }
}
