/*
 * Loads PowerManagementSettings from a directory and writes them back, with SaveChanged and
 * ForceSaveAll as two separate save paths.
 */
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public interface IPowerManagementSettingsManager
    {
        PowerManagementSettings ReadSettings(string dir);
        void SaveChanged(PowerManagementSettings settings, string dir);
        void ForceSaveAll(PowerManagementSettings settings, string dir);
    }
}
