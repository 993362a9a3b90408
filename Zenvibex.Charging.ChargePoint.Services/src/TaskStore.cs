/*
 * Persists the scheduler's task list as a JSON array in the file at Const.TaskStorePath, read and
 * written through SafeFileStream with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Services
{
    internal class TaskStore : ITaskStore
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public void Load(List<ScheduledTask> tasks)
        {
            try
            {
                // The list is cleared first, so a missing file, unreadable file or bad JSON all
                // leave it empty; load errors are logged and swallowed.
                tasks.Clear();
                var taskFilepath = Const.TaskStorePath;
                if (!File.Exists(taskFilepath))
                {
                    _log.Info("Task store file {0} does not exist", taskFilepath);
                    return;
                }

                var json = SafeFileStream.ReadAllText(taskFilepath);
                var taskArray = JsonConvert.DeserializeObject<ScheduledTask[]>(json);
                tasks.AddRange(taskArray);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to load messages from file");
            }
        }

        public void Save(IList<ScheduledTask> tasks)
        {
            try
            {
                var taskFilepath = Const.TaskStorePath;
                var json = JsonConvert.SerializeObject(tasks);
                // Each save overwrites the file with the full list; a failure is only logged, so
                // scheduling carries on in memory.
                SafeFileStream.WriteAllText(taskFilepath, json);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to store messages to file");
            }
        }
    }
}
