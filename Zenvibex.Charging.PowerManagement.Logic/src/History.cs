/*
 * Keeps week-long profiles of consumption, production and load, one slot per TimeSeq sample, and
 * learns them from live readings. Readings that fall in the same slot are collected. When a
 * reading arrives for a different slot, the collected mean is blended into the previous slot with
 * weight 0.3, and that slot's variance estimate is updated alongside. Prediction getters copy a
 * run of slots starting at a given time and wrap past the end of the week. Prices are a separate
 * weekly table filled only by SetPrices, and only the three profiles are loaded from or saved to
 * the repository.
 */
namespace Zenvibex.Charging.PowerManagement.Logic {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Zenvibex.Charging.Common.BE;
    using Zenvibex.Charging.Common.PowerManagement.BE;
    using Zenvibex.Charging.Common.PowerManagement.Settings;
    using DAL.Repositories;
    using PowerManagement.Common.Time;

    public class History : IHistory {
        /// <summary>
        /// Share of a new slot mean in the stored value: with stored 10 and mean 20, the slot
        /// becomes 10 + 0.3 * 10 = 13.
        /// </summary>
        private const float NewWeight = 0.3f;

        private readonly TimeSettings _timeSettings;
        /// <summary>
        /// Slot index of the readings currently being gathered; load readings and the two Phase3
        /// series each keep their own.
        /// </summary>
        private int _lastSample;
        private int _lastConsumptionSample;
        private int _lastProductionSample;
        private readonly double[] _prices = new double[TimeSeq.SamplesPerWeek];

        private readonly Phase3[] _consumptions = new Phase3[TimeSeq.SamplesPerWeek];
        private readonly Phase3[] _productions = new Phase3[TimeSeq.SamplesPerWeek];
        private readonly Load[] _loads = new Load[TimeSeq.SamplesPerWeek];

        private readonly Phase3[] _consumptionVariances = new Phase3[TimeSeq.SamplesPerWeek];
        private readonly Phase3[] _productionVariances = new Phase3[TimeSeq.SamplesPerWeek];
        private readonly Load[] _loadVariances = new Load[TimeSeq.SamplesPerWeek];

        private readonly List<Phase3> _sampleConsumptions = new List<Phase3>();
        private readonly List<Phase3> _sampleProductions = new List<Phase3>();
        private readonly List<Load> _sampleLoads = new List<Load>();

        public History(TimeSettings timeSettings) {
            this._timeSettings = timeSettings;
        }

        public History(TimeSettings timeSettings, IHistoryRepository historyRepository) {
            this._timeSettings = timeSettings;
            // Only the three profiles are restored; variances and prices start at zero.
            historyRepository.Get(this._consumptions, this._productions, this._loads);
        }

        #region IHistory Members

        public double[] GetPrices(DateTime beginTime, int nSamples) {
            TimeZoneInfo tz = TimeZoneInfoFactory.Create(this._timeSettings);
            // Only prices convert the UTC time into the configured zone before picking a slot; the
            // other getters pass their time to TimeSeq unchanged.
            int sample = TimeSeq.ToSample(TimeZoneInfo.ConvertTimeFromUtc(beginTime, tz));
            var prices = new double[nSamples];

            for (int i = 0; i < nSamples; ++i) {
                prices[i] = this._prices[sample];
                // Wraps to slot 0 after the last slot of the week, so a run may cross the week
                // boundary and nSamples may exceed one week.
                sample = (sample + 1) % this._prices.Length;
            }

            return prices;
        }

        public Phase3[] GetConsumptionPredictions(DateTime beginTime, int nSamples) {
            return GetSamples(this._consumptions, beginTime, nSamples);
        }

        public Phase3[] GetProductionPredictions(DateTime beginTime, int nSamples) {
            return GetSamples(this._productions, beginTime, nSamples);
        }

        public Load[] GetLoadPredictions(DateTime beginTime, int nSamples) {
            return GetLoads(this._loads, beginTime, nSamples);
        }

        public void AddConsumptionAndProduction(DateTime time, Phase3 consumedCurrent, Phase3 producedCurrent) {
            Add(this._consumptions, this._consumptionVariances, this._sampleConsumptions, ref this._lastConsumptionSample,
                time, consumedCurrent);
            Add(this._productions, this._productionVariances, this._sampleProductions, ref this._lastProductionSample,
                time, producedCurrent);
        }

        public void AddLoad(DateTime time, int n1Phase, double current1Phase, int n3Phase, double current3Phase) {
            int sample = TimeSeq.ToSample(time);

            // Readings for the slot being gathered are only collected; the profile changes when a
            // later reading lands in another slot.
            if (sample == this._lastSample) {
                this._sampleLoads.Add(new Load {
                    N1Phase = n1Phase, N3Phase = n3Phase, C1Phase = current1Phase, C3Phase = current3Phase
                });

                return;
            }

            // With nothing gathered there is no mean to blend, so the marker just moves to the new
            // slot.
            if (this._sampleLoads.Count == 0) {
                this._lastSample = sample;
                return;
            }

            double meanN1Phase = this._sampleLoads.Average(l => l.N1Phase);
            double meanN3Phase = this._sampleLoads.Average(l => l.N3Phase);
            double meanC1Phase = this._sampleLoads.Average(l => l.C1Phase);
            double meanC3Phase = this._sampleLoads.Average(l => l.C3Phase);

            // Deltas are taken against the stored value before it moves, so the variance update
            // sees this mean's deviation from the old profile.
            double deltaN1Phase = meanN1Phase - this._loads[this._lastSample].N1Phase;
            double deltaN3Phase = meanN3Phase - this._loads[this._lastSample].N3Phase;
            double deltaC1Phase = meanC1Phase - this._loads[this._lastSample].C1Phase;
            double deltaC3Phase = meanC3Phase - this._loads[this._lastSample].C3Phase;

            this._loads[this._lastSample].N1Phase +=
                NewWeight * (meanN1Phase - this._loads[this._lastSample].N1Phase);
            this._loads[this._lastSample].N3Phase +=
                NewWeight * (meanN3Phase - this._loads[this._lastSample].N3Phase);
            this._loads[this._lastSample].C1Phase +=
                NewWeight * (meanC1Phase - this._loads[this._lastSample].C1Phase);
            this._loads[this._lastSample].C3Phase +=
                NewWeight * (meanC3Phase - this._loads[this._lastSample].C3Phase);

            // Variance is smoothed the same way: starting from 0 with a delta of 10, it becomes 0
            // + 0.3 * (100 - 0) = 30.
            this._loadVariances[this._lastSample].N1Phase +=
                NewWeight * (deltaN1Phase * deltaN1Phase - this._loadVariances[this._lastSample].N1Phase);
            this._loadVariances[this._lastSample].N3Phase +=
                NewWeight * (deltaN3Phase * deltaN3Phase - this._loadVariances[this._lastSample].N3Phase);
            this._loadVariances[this._lastSample].C1Phase +=
                NewWeight * (deltaC1Phase * deltaC1Phase - this._loadVariances[this._lastSample].C1Phase);
            this._loadVariances[this._lastSample].C3Phase +=
                NewWeight * (deltaC3Phase * deltaC3Phase - this._loadVariances[this._lastSample].C3Phase);

            this._lastSample = sample;
            this._sampleLoads.Clear();
        }

        public void SetPrices(IList<double> prices) {
            // Reads exactly SamplesPerWeek entries starting at index 0; any further entries are
            // ignored.
            for (var i = 0; i < TimeSeq.SamplesPerWeek; ++i) {
                this._prices[i] = prices[i];
            }
        }

        public void Save(IHistoryRepository historyRepository) {
            historyRepository.Save(this._consumptions, this._productions, this._loads);
        }
        #endregion

        private static Phase3[] GetSamples(Phase3[] samples, DateTime beginTime, int nSamples) {
            int sample = TimeSeq.ToSample(beginTime);
            var result = new Phase3[nSamples];

            for (int i = 0; i < nSamples; ++i) {
                result[i] = samples[sample];
                sample = (sample + 1) % samples.GetLength(0);
            }

            return result;
        }

        /// <summary>
        /// Copies the four fields slot by slot into a new array, with the same wrap-around as
        /// GetSamples.
        /// </summary>
        private static Load[] GetLoads(Load[] samples, DateTime beginTime, int nSamples) {
            int sample = TimeSeq.ToSample(beginTime);
            var result = new Load[nSamples];

            for (int i = 0; i < nSamples; ++i) {
                result[i].N1Phase = samples[sample].N1Phase;
                result[i].N3Phase = samples[sample].N3Phase;
                result[i].C1Phase = samples[sample].C1Phase;
                result[i].C3Phase = samples[sample].C3Phase;
                sample = (sample + 1) % samples.GetLength(0);
            }

            return result;
        }

        /// <summary>
        /// Shared by consumption and production. lastSample is passed by ref so each series
        /// advances its own marker under the same rules.
        /// </summary>
        private void Add(IList<Phase3> samples, IList<Phase3> sampleVariances, ICollection<Phase3> sampleValues,
            ref int lastSample, DateTime time, Phase3 value) {
            int sample = TimeSeq.ToSample(time);

            if (sample == lastSample) {
                sampleValues.Add(value);

                return;
            }

            if (sampleValues.Count == 0) {
                lastSample = sample;
                return;
            }

            var meanValue = new Phase3(sampleValues.Average(v => v.L1), sampleValues.Average(v => v.L2),
                sampleValues.Average(v => v.L3));

            // The arithmetic uses Phase3's own operators, and the delta is taken before
            // samples[lastSample] is updated.
            Phase3 deltaValue = meanValue - samples[lastSample];

            samples[lastSample] += NewWeight * (meanValue - samples[lastSample]);
            sampleVariances[lastSample] += NewWeight * (deltaValue * deltaValue -
                                                        sampleVariances[lastSample]);

            lastSample = sample;
            // The reading that opened the new slot becomes the first value collected for it.
            sampleValues.Clear();
            sampleValues.Add(value);
        }
    }
}
