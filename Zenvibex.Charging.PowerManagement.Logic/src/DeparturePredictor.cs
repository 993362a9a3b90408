/*
 * Predicts when a driver with a given id tag will leave, using a stay-duration probability table
 * read from the repository once at construction. Stays fall into 30-minute steps: PredictFor takes
 * the most probable step, Depart records an observed stay, and Save writes the table back.
 */
using System;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.PowerManagement.DAL.Repositories;

namespace Zenvibex.Charging.PowerManagement.Logic
{
    public class DeparturePredictor
    {
        private const int StepMinutes = 30;

        private static readonly TimeSpan StepInterval = TimeSpan.FromMinutes(StepMinutes);

        private readonly PeriodP _periodP;

        private readonly ISessionDurationRepository _sessionDurationRepository;

        public DeparturePredictor(ISessionDurationRepository sessionDurationRepository)
        {
            _periodP = sessionDurationRepository.Get();
            _sessionDurationRepository = sessionDurationRepository;
        }

        public DateTime PredictFor(string idTag, DateTime arrivalTime)
        {
            float[] pDurations = _periodP.PDurationsAt(idTag, arrivalTime);

            float maxP = 0;
            int maxIndex = -1;
            for (int i = 0; i < pDurations.Length; i++)
            {
                if (pDurations[i] > maxP)
                {
                    maxP = pDurations[i];
                    maxIndex = i;
                }
            }

            // Step i adds (i+1)×30+15 minutes, e.g. 105 for i = 2, before aligning; all-zero
            // probabilities leave maxIndex at -1, giving +15.
            return (arrivalTime.AddMinutes((1 + maxIndex) * StepMinutes + StepMinutes / 2)).AlignedDown(StepInterval);
        }

        public void Depart(string idTag, DateTime arrivalTime, DateTime departureTime)
        {
            // The stay is rounded to whole steps and clamped to 1..Ticks, then made zero-based,
            // e.g. 100 minutes → 3 → index 2.
            int durationIndex = Clamp((int) Math.Round((departureTime - arrivalTime).TotalMinutes / StepMinutes), 1, PeriodP.Ticks) - 1;
            _periodP.Depart(durationIndex, idTag, arrivalTime);
        }

        public void Save()
        {
            _sessionDurationRepository.Save(_periodP);
        }

        private static int Clamp(int value, int min, int max)
        {
            return Math.Min(Math.Max(value, min), max);
        }
    }
}
