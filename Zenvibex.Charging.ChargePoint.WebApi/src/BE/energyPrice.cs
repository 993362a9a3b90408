/*
 * Converts a fixed energy tariff between its model form, which stores dates only as month and day,
 * and a web-facing form. The web form has full dates, numeric weekdays, and whole-year, whole-week
 * and all-hours flags. FromModel derives the flags from the range bounds and places the month-day
 * range in the current UTC year. ToModel drops the year again and lets the flags override the
 * stored bounds.
 */
using System;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement.BE;
using MonthDay = Zenvibex.Charging.Common.BE.MonthDay;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    internal class energyPrice
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public long energyPriceId;
        public string title;
        public int priority;
        public float consumedEnergyPrice;
        public float producedEnergyPrice;
        public DateTime dateFrom;
        public DateTime dateTo;
        public bool validWholeYear;
        public int weekDayFrom;
        public int weekDayTo;
        public bool validWholeWeek;
        public TimeSpan dayTimeFrom;
        public TimeSpan dayTimeTo;
        public bool validAllHours;

        public static energyPrice FromModel(FixedEnergyTariff value)
        {
            var utcNow = DateTime.UtcNow;
            // Each flag is set only for the exact full-range bounds: 1 Jan to 31 Dec, Sunday to
            // Saturday, and 00:00 to 24:00. For example, a 00:00 to 23:59 range leaves
            // validAllHours false.
            var result = new energyPrice
            {
                energyPriceId = value.FixedEnergyTariffId,
                title = value.Title,
                priority = value.Priority,
                consumedEnergyPrice = value.ConsumedEnergyPrice,
                producedEnergyPrice = value.ProducedEnergyPrice,
                validWholeYear = value.DateFrom == new MonthDay(1, 1) && value.DateTo == new MonthDay(12, 31),
                weekDayFrom = (int) value.WeekDayFrom,
                weekDayTo = (int) value.WeekDayTo,
                validWholeWeek = value.WeekDayFrom == DayOfWeek.Sunday &&
                                 value.WeekDayTo == DayOfWeek.Saturday,
                dayTimeFrom = value.DayTimeFrom,
                dayTimeTo = value.DayTimeTo,
                validAllHours = value.DayTimeFrom == TimeSpan.Zero && value.DayTimeTo == new TimeSpan(24, 0, 0)
            };

            try
            {
                // Dates are built in the current UTC year. If a month-day does not exist in that
                // year, such as 29 February in a non-leap year, the constructor throws and the
                // error is logged. Any date not yet assigned then keeps its default DateTime
                // value, and the result is still returned.
                result.dateFrom = new DateTime(utcNow.Year, value.DateFrom.Month, value.DateFrom.Day);
                result.dateTo = new DateTime(utcNow.Year, value.DateTo.Month, value.DateTo.Day);
            }
            catch (ArgumentOutOfRangeException e)
            {
                _log.Error(e, "Cannot construct date for MonthDay({0}, {1})--MonthDay({2}, {3})", value.DateFrom.Month,
                    value.DateFrom.Day, value.DateTo.Month, value.DateTo.Day);
            }

            return result;
        }

        /// <summary>
        /// When validWholeYear or validAllHours is set, the full-range bounds are written in place
        /// of the date or time fields. weekDayFrom and weekDayTo are cast back directly, because
        /// validWholeWeek is not consulted here.
        /// </summary>
        public FixedEnergyTariff ToModel()
        {
            return new FixedEnergyTariff
            {
                FixedEnergyTariffId = energyPriceId,
                Title = title,
                Priority = priority,
                ConsumedEnergyPrice = consumedEnergyPrice,
                ProducedEnergyPrice = producedEnergyPrice,
                DateFrom = validWholeYear ? new MonthDay(1, 1) : new MonthDay(dateFrom.Month, dateFrom.Day),
                DateTo = validWholeYear ? new MonthDay(12, 31) : new MonthDay(dateTo.Month, dateTo.Day),
                WeekDayFrom = (DayOfWeek) weekDayFrom,
                WeekDayTo = (DayOfWeek) weekDayTo,
                DayTimeFrom = validAllHours ? TimeSpan.Zero : dayTimeFrom,
                DayTimeTo = validAllHours ? new TimeSpan(24, 0, 0) : dayTimeTo
            };
        }
    }
}
