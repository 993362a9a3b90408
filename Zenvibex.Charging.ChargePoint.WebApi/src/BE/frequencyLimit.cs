/*
 * Holds one frequency-control limit in web form and converts it to the
 * Settings.FrequencyControlLimit model.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class frequencyLimit
    {
        public float limitFrequency;
        public TimeSpan startAfter;
        public TimeSpan stopAfter;
        public TimeSpan maxRandomDelay;
        public int outputCurrent;

        /// <summary>
        /// Copies all five fields one to one with no checks, so the values reach the settings model
        /// unchanged.
        /// </summary>
        public Settings.FrequencyControlLimit ToModel()
        {
            return new Settings.FrequencyControlLimit
            {
                LimitFrequency = limitFrequency,
                MaxRandomDelay = maxRandomDelay,
                OutputCurrent = outputCurrent,
                StartAfter = startAfter,
                StopAfter = stopAfter
            };
        }
    }
}
