/*
 * Declares a store that takes timed consumption, production and load samples and returns arrays of
 * values, each array starting at a given time, along with setting prices and saving through a
 * repository.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.PowerManagement.DAL.Repositories;

namespace Zenvibex.Charging.PowerManagement.Logic
{
    public interface IHistory
    {
        void AddConsumptionAndProduction(
            DateTime time,
            Phase3 consumedCurrent,
            Phase3 producedCurrent);

        void AddLoad(
            DateTime time,
            int n1Phase,
            double current1Phase,
            int n3Phase,
            double current3Phase);

        /// <summary>
        /// Each Get method takes a start time and a sample count nSamples and returns one array.
        /// </summary>
        Phase3[] GetConsumptionPredictions(DateTime beginTime, int nSamples);

        Load[] GetLoadPredictions(DateTime beginTime, int nSamples);

        double[] GetPrices(DateTime beginTime, int nSamples);

        Phase3[] GetProductionPredictions(DateTime beginTime, int nSamples);

        void SetPrices(IList<double> prices);

        void Save(IHistoryRepository historyRepository);
    }
}
