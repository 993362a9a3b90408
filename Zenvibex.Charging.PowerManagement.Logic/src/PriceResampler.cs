/*
 * Builds a weekly price table, one value per TimeSeq sample, from the fixed energy tariffs in the
 * repository. UpdateTariffs converts the given UTC time into the configured zone and finds the
 * local Sunday midnight that starts the current week. For each slot it takes the price of the
 * highest-priority tariff covering it; uncovered slots get 0.
 */
namespace Zenvibex.Charging.PowerManagement.Logic {
    using System;
    using System.Collections.Generic;

    using Zenvibex.Charging.Common.PowerManagement.BE;
    using Zenvibex.Charging.Common.PowerManagement.Settings;
    using PowerManagement.Common.Time;
    using DAL.Repositories;

    public class PriceResampler : IPriceResampler {
        private readonly IFixedEnergyTariffRepository _fixedEnergyTariffRepository;
        private readonly PowerManagementSettings _settings;
        private readonly object _pricesLock = new();
        private readonly double[] _prices = new double[TimeSeq.SamplesPerWeek];

        /// <summary>
        /// The lock only guards fetching the reference; callers get the same array that
        /// UpdateTariffs rewrites in place.
        /// </summary>
        public double[] Prices {
            get {
                lock (this._pricesLock) {
                    return this._prices;
                }
            }
        }

        public PriceResampler(IFixedEnergyTariffRepository fixedEnergyTariffRepository,
            PowerManagementSettings settings) {
            this._fixedEnergyTariffRepository = fixedEnergyTariffRepository;
            this._settings = settings;
        }

        public void UpdateTariffs(DateTime now) {
            IList<FixedEnergyTariff> tariffs = this._fixedEnergyTariffRepository.ListTariffs();
            TimeZoneInfo tz = TimeZoneInfoFactory.Create(this._settings.Time);
            now = TimeZoneInfo.ConvertTimeFromUtc(now, tz);

            lock (this._pricesLock) {
                // DayOfWeek counts Sunday as 0, so subtracting it lands on Sunday midnight; a
                // Wednesday goes back three days.
                DateTime beginOfWeek = now.Date.Subtract(new TimeSpan((int) now.DayOfWeek, 0, 0, 0));

                for (int i = 0; i < this._prices.Length; ++i) {
                    DateTime localTime = TimeSeq.FromSample(beginOfWeek, i);
                    this._prices[i] = Resample(localTime, tariffs);
                }
            }
        }

        private static double Resample(DateTime localTime, IList<FixedEnergyTariff> tariffs) {
            double price = 0.0;
            int highestPriority = -1;

            foreach (FixedEnergyTariff t in tariffs) {
                // A tariff wins only with a strictly higher priority, so the first of equal
                // priorities is kept and a priority below 0 never matches.
                if (t.Priority <= highestPriority) {
                    continue;
                }

                if (!IsInside(localTime, t)) {
                    continue;
                }

                price = t.ConsumedEnergyPrice;
                highestPriority = t.Priority;
            }

            return price;
        }

        private static bool IsInside(DateTime localTime, FixedEnergyTariff tariff) {
            bool beginGtEnd = tariff.DayTimeFrom > tariff.DayTimeTo;
            TimeSpan timeOfDay = localTime.TimeOfDay;

            // Because && binds tighter than ||, each line is one whole case. Times form [From,
            // To), wrapping past midnight when From > To: 22:00 to 06:00 covers 23:00 and 05:00
            // but not 12:00.
            if (beginGtEnd && timeOfDay < tariff.DayTimeFrom && timeOfDay >= tariff.DayTimeTo ||
                !beginGtEnd && (timeOfDay < tariff.DayTimeFrom || timeOfDay >= tariff.DayTimeTo)) {
                return false;
            }

            bool weekBeginGtEnd = tariff.WeekDayFrom > tariff.WeekDayTo;
            DayOfWeek weekDay = localTime.DayOfWeek;

            // Weekdays are inclusive at both ends and wrap when From > To: Friday to Monday covers
            // Friday, Saturday, Sunday and Monday.
            if (weekBeginGtEnd && weekDay < tariff.WeekDayFrom && weekDay > tariff.WeekDayTo ||
                !weekBeginGtEnd && (weekDay < tariff.WeekDayFrom || weekDay > tariff.WeekDayTo)) {
                return false;
            }

            bool dateBeginGtEnd = tariff.DateFrom > tariff.DateTo;

            // Dates compare the full local timestamp, inclusive at both ends, and wrap the same
            // way when DateFrom > DateTo.
            if (dateBeginGtEnd && localTime < tariff.DateFrom && localTime > tariff.DateTo ||
                !dateBeginGtEnd && (localTime < tariff.DateFrom || localTime > tariff.DateTo)) {
                return false;
            }

            return true;
        }
    }
}
