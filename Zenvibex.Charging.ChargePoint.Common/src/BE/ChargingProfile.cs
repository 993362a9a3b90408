/*
 * Describes a charging profile and works out when it applies relative to a caller-supplied epoch.
 * GetFirstValidTime and GetExpirationTime combine ValidFrom and ValidTo with the schedule's own
 * start and duration or, for recurring profiles, with the daily or weekly period that contains the
 * epoch. Clone copies the profile, its schedule and every schedule period, so the copy can be
 * edited without touching the original. SortChargingSchedulePeriods orders the periods by
 * StartPeriod in place.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public class ChargingProfile
    {
        public static readonly TimeSpan DailyPeriod = new TimeSpan(1, 0, 0, 0);
        public static readonly TimeSpan WeeklyPeriod = new TimeSpan(7, 0, 0, 0);

        public int ChargingProfileId { get; set; }
        public int? TransactionId { get; set; }
        public int StackLevel { get; set; }
        public ChargingProfilePurpose Purpose { get; set; }
        public ChargingProfileKind Kind { get; set; }
        public RecurrencyKind? Recurrency { get; set; }
        public DateTime? ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public ChargingSchedule ChargingSchedule { get; set; } = default!;

        public ChargingProfile Clone()
        {
            ChargingProfile clone = (ChargingProfile)MemberwiseClone();
            clone.ChargingSchedule = ChargingSchedule.Clone();
            return clone;
        }

        /// <summary>
        /// Recurring profiles return the start of the current period and ignore ValidFrom.
        /// Otherwise the later of ValidFrom and the start wins, where the start is StartSchedule
        /// for Absolute and the epoch for Relative. An Absolute profile without StartSchedule falls
        /// back to ValidFrom or the epoch. Example: a Relative profile with epoch 10:00 and
        /// ValidFrom 12:00 gives 12:00.
        /// </summary>
        public DateTime GetFirstValidTime(DateTime epoch)
        {
            DateTime? startOfAbsolute = null;
            switch(Kind)
            {
                case ChargingProfileKind.Recurring:
                    return GetStartOfRecurring(epoch);
                case ChargingProfileKind.Absolute:
                    if(ChargingSchedule?.StartSchedule != null)
                        startOfAbsolute = ChargingSchedule.StartSchedule;
                    break;
                default:
                    startOfAbsolute = epoch;
                    break;
            }

            if (ValidFrom == null)
                return startOfAbsolute ?? epoch;

            if (startOfAbsolute == null)
                return (DateTime)ValidFrom;

            if (ValidFrom > startOfAbsolute)
                return (DateTime)ValidFrom;

            return (DateTime)startOfAbsolute;
        }

        private DateTime GetStartOfRecurring(DateTime epoch)
        {
            if (Kind != ChargingProfileKind.Recurring)
                throw new InvalidOperationException("This operation is only valid on Recurring profiles.");

            // Without StartSchedule, StartOfCharging anchors the recurrence.
            DateTime startRecurrency = ChargingSchedule.StartSchedule ?? ChargingSchedule.StartOfCharging;
            if (epoch < startRecurrency)
                return startRecurrency;

            // Any Recurrency other than Daily, including null, uses the seven-day period.
            int period = Recurrency == RecurrencyKind.Daily ? (int)DailyPeriod.TotalDays : (int)WeeklyPeriod.TotalDays;

            // Only whole elapsed days count, truncated to whole periods. Example: weekly, with the
            // epoch 17 days 2 hours after the anchor, 17 / 7 = 2, so the result is the anchor plus
            // 14 days.
            int periods = (epoch - startRecurrency).Days / period;

            return startRecurrency + TimeSpan.FromDays(periods * period);
        }

        /// <summary>
        /// The current period ends exactly one period length after the start that
        /// GetStartOfRecurring finds for the epoch.
        /// </summary>
        private DateTime GetEndOfRecurring(DateTime epoch)
        {
            DateTime thisPeriodStart = GetStartOfRecurring(epoch);
            int period = Recurrency == RecurrencyKind.Daily ? (int)DailyPeriod.TotalDays : (int)WeeklyPeriod.TotalDays;

            return thisPeriodStart.AddDays(period);
        }

        /// <summary>
        /// Returns the earlier of ValidTo and the natural end; a null ValidTo never wins the
        /// comparison, and without a natural end ValidTo is returned.
        /// </summary>
        public DateTime? GetExpirationTime(DateTime epoch)
        {
            DateTime? recurrenceEndsAt;
            switch(Kind)
            {
                case ChargingProfileKind.Absolute:
                    DateTime? absStart = ChargingSchedule.StartSchedule;
                    TimeSpan? duration = ChargingSchedule.Duration;
                    // An Absolute profile has a natural end only when both StartSchedule and
                    // Duration are set.
                    recurrenceEndsAt = (absStart == null || duration == null) ? null : absStart + duration;
                    break;
                case ChargingProfileKind.Recurring:
                    recurrenceEndsAt = GetEndOfRecurring(epoch);
                    break;
                default:
                    // A Relative profile's natural end is the epoch itself.
                    recurrenceEndsAt = epoch;
                    break;
            }

            if (ValidTo != null && (recurrenceEndsAt == null || ValidTo < recurrenceEndsAt))
                return (DateTime)ValidTo;
            else
                return recurrenceEndsAt;
        }

        public void SortChargingSchedulePeriods()
        {
            if(this.ChargingSchedule?.ChargingSchedulePeriod != null)
                this.ChargingSchedule.ChargingSchedulePeriod.Sort(Compare);
        }
        /// <summary>
        /// Orders by StartPeriod alone; List.Sort is not stable, so periods with equal starts may
        /// end up in either order.
        /// </summary>
        private int Compare(ChargingSchedulePeriod x, ChargingSchedulePeriod y)
        {
            if (x.StartPeriod < y.StartPeriod)
                return -1;
            else if (x.StartPeriod > y.StartPeriod)
                return 1;
            return 0;
        }
    }
}
