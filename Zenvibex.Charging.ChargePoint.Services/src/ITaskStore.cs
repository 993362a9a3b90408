/*
 * Loads and saves the scheduler's pending task list as a whole.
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
