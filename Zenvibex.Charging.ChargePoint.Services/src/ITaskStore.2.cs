/*
 * Persistence contract for ScheduledTask items: Load fills a caller's list, Save writes an IList.
 */
using System.Collections.Generic;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public interface ITaskStore
    {
        void Load(List<ScheduledTask> tasks);

        void Save(IList<ScheduledTask> tasks);
    }
}
