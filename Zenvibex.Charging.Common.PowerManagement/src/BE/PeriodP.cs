/*
 * Learns a probability distribution over 47 duration buckets and refines it with factor tables for
 * the id tag, the arrival block of the day and the weekday. PDurationsAt multiplies the four
 * tables for one arrival and normalizes the product into a distribution. Depart records an
 * observed duration by shifting weight toward it in every table. IdMap gives each id tag one of 64
 * columns and tracks recency, so the least recently seen tag's column is reused once all are
 * taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common.PowerManagement.BE
{
    public class PeriodP
    {
        /// <summary>
        /// ArrivalTicks splits the day into 6 blocks of 4 hours; Ids caps the tracked tags at 64.
        /// </summary>
        public const int Ticks = 47;
        public const int Ids = 64;
        public const int ArrivalTicks = 6;

        /// <summary>
        /// Two-dimensional tables are indexed [duration, column]; each row starts uniform and sums
        /// to 1 across its columns, and Update keeps the touched row at 1.
        /// </summary>
        public readonly float[] PDuration = new float[Ticks];
        public readonly float[,] PIdAtDuration = new float[Ticks, Ids];
        public readonly float[,] PArrivalAtDuration = new float[Ticks, ArrivalTicks];
        public readonly float[,] PDayAtDuration = new float[Ticks, 7];

        /// <summary>
        /// Index is the tag's column in PIdAtDuration; Step is its age, 0 for the most recently
        /// departed tag.
        /// </summary>
        public readonly Dictionary<string, IndexStep> IdMap = new Dictionary<string, IndexStep>();

        public class IndexStep
        {
            public int Index;
            public int Step;
        }

        public PeriodP()
        {
            Init(PDuration);
            Init(PIdAtDuration);
            Init(PArrivalAtDuration);
            Init(PDayAtDuration);
        }

        /// <summary>
        /// Uses the given arrays as they are; their sizes must match the constants or later
        /// indexing throws.
        /// </summary>
        public PeriodP(float[] pDuration, float[,] pIdAtDuration, float[,] pArrivalAtDuration, float[,] pDayAtDuration, Dictionary<string, IndexStep> idMap)
        {
            PDuration = pDuration;
            PIdAtDuration = pIdAtDuration;
            PArrivalAtDuration = pArrivalAtDuration;
            PDayAtDuration = pDayAtDuration;
            IdMap = idMap;
        }

        public float[] PDurationsAt(string idTag, DateTime arrivalTime)
        {
            // Example: arrival at 14:35 gives 14 × 6 / 24 = 3 by integer division, the 12:00 to
            // 15:59 block.
            var arrivalTick = arrivalTime.TimeOfDay.Hours * ArrivalTicks / 24;
            // DayOfWeek runs from Sunday = 0 to Saturday = 6, matching the seven weekday columns.
            var day = (int)arrivalTime.DayOfWeek;
            // An unknown tag leaves identity null, so the id factor is 1 and only the other tables
            // count.
            IdMap.TryGetValue(idTag, out var identity);
            float sum = 0;

            var values = new float[Ticks];
            for (var duration = 0; duration < Ticks; duration++)
            {   
                values[duration] = PDuration[duration];
                values[duration] *= identity != null ? PIdAtDuration[duration, identity.Index] : 1.0f;
                values[duration] *= PArrivalAtDuration[duration, arrivalTick];
                values[duration] *= PDayAtDuration[duration, day];
                sum += values[duration];
            }

            // If every product is zero, fall back to a uniform 1/47 instead of dividing by zero.
            if (sum <= 0)
            {
                var uniform = 1f / Ticks;
                for (var duration = 0; duration < Ticks; duration++)
                {
                    values[duration] = uniform;
                }
            }
            else
            {
                // Dividing by the sum makes the returned values add up to 1.
                for (var duration = 0; duration < Ticks; duration++)
                {
                    values[duration] /= sum;
                }
            }

            return values;
        }

        /// <summary>
        /// duration must lie in 0..46; arrivalTime is bucketed as in PDurationsAt so updates land
        /// where lookups read.
        /// </summary>
        public void Depart(int duration, string idTag, DateTime arrivalTime)
        {
            var arrivalTick = arrivalTime.TimeOfDay.Hours * ArrivalTicks / 24;
            var day = (int)arrivalTime.DayOfWeek;
            if (IdMap.TryGetValue(idTag, out var identity))
            {
                // Only tags seen more recently (smaller Step) age by one before this tag becomes
                // 0, keeping Steps distinct. Example: A 0, B 1, C 2; departing C gives A 1, B 2, C
                // 0.
                foreach(var (key, value) in IdMap)
                {
                    if (value.Step < identity.Step)
                    {
                        value.Step++;
                    }
                }
                identity.Step = 0;
            }
            else if (IdMap.Count < Ids)
            {
                // With a column free, all tags age and the new tag takes the next column index
                // with Step 0.
                foreach (var item in IdMap)
                {
                    item.Value.Step++;
                }
                identity = new IndexStep { Index = IdMap.Count };
                IdMap[idTag] = identity;
            }
            else
            {
                string? oldest = null;
                // With the map full, every tag ages and the one with the highest Step, the first
                // found on a tie, gives up its column.
                foreach (var (key, value) in IdMap)
                {
                    var step = value.Step + 1;
                    value.Step = step;
                    if (identity == null || step > identity.Step)
                    {
                        identity = value;
                        oldest = key;
                    }
                }

                // The evicted tag's learned column is cleared before the new tag reuses the same
                // IndexStep and Index.
                ResetId(identity.Index);
                IdMap.Remove(oldest);
                IdMap[idTag] = identity;
            }

            // Learning rates differ per table: 0.1 for duration and weekday, 0.15 for the arrival
            // block, 0.2 for the id.
            Update(PDuration, duration, 0.1f);
            Update(PIdAtDuration, duration, identity.Index, 0.2f);
            Update(PArrivalAtDuration, duration, arrivalTick, 0.15f);
            Update(PDayAtDuration, duration, day, 0.1f);
        }

        private void ResetId(int id)
        {
            var newValue = 1f / Ticks;
            for (var duration = 0; duration < PIdAtDuration.GetLength(0); duration++)
            {
                PIdAtDuration[duration, id] = newValue;
            }
        }

        private void Init(float[] array)
        {
            var value = 1f / array.Length;
            for (var i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
        }

        /// <summary>
        /// Each of the Ticks rows is set to 1 over the column count, for example 1/6 for arrival
        /// blocks.
        /// </summary>
        private void Init(float[,] array)
        {
            var value = 1f / array.GetLength(1);
            for (var duration = 0; duration < Ticks; duration++)
            {
                for (var i = 0; i < array.GetLength(1); i++)
                {
                    array[duration, i] = value;
                }
            }
        }

        private void Update(float[] array, int index, float weight)
        {
            // Moves the observed bucket a fraction weight of the way to 1, then scales the rest to
            // fill 1 minus it. Example: uniform 1/47 ≈ 0.0213 with weight 0.1 becomes 1 + 0.9 ×
            // (0.0213 − 1) ≈ 0.119, and every other bucket is scaled by 0.881 / 0.979 ≈ 0.9.
            array[index] = 1 + (1 - weight) * (array[index] - 1);
            float sum = 0;

            for (var i = 0; i < array.Length; i++)
            {
                if (i != index)
                {
                    sum += array[i];
                }
            }
            // If every other bucket is zero there is nothing to rescale, and they stay zero.
            if (sum > 0)
            {
                var scale = (1 - array[index]) / sum;
                for (var i = 0; i < array.Length; i++)
                {
                    if (i != index)
                    {
                        array[i] *= scale;
                    }
                }
            }
        }

        private void Update(float[,] array, int duration, int index, float weight)
        {
            // Same rule as the one-dimensional Update, written as 1 − (1 − w)(1 − a), applied
            // along one duration row.
            array[duration, index] = 1 - (1 - weight) * (1 - array[duration, index]);
            float sum = 0;

            for (var i = 0; i < array.GetLength(1); i++)
            {
                if (i != index)
                {
                    sum += array[duration, i];
                }
            }

            if (sum > 0)
            {
                var scale = (1 - array[duration, index]) / sum;
                for (var i = 0; i < array.GetLength(1); i++)
                {
                    if (i != index)
                    {
                        array[duration, i] *= scale;
                    }
                }
            }
        }
    }
}
