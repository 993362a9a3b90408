/*
 * Holds the cluster enable flag and its slave entries, each an address plus a serial number.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public class ClusterSettings
    {
        [RestartRequired]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Starts as an empty array, not null.
        /// </summary>
        [RestartRequired]
        public SlaveSettings[] Slaves { get; set; } = new SlaveSettings[]{};
    }

    public class SlaveSettings
    {
        [RestartRequired]
        public string Address { get; set; }

        [RestartRequired]
        public string SerialNumber { get; set; } = "";
    }
}
