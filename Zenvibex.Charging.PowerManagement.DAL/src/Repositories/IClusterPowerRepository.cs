/*
 * Declares storage for ClusterPower samples: pruning by a numberLeft count, listing between two
 * timestamps, and saving one sample.
 */
using Zenvibex.Charging.Common.PowerManagement.BE;
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public interface IClusterPowerRepository
    {
        void DeleteOldSamples(int numberLeft);

        IList<ClusterPower> List(DateTime timestampFrom, DateTime timestampTo);

        void Save(ClusterPower power);
    }
}
