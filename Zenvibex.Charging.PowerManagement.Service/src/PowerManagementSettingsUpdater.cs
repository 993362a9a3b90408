/*
 * Subclasses SettingsUpdater, passing a PowerManagementSettings instance straight to the base
 * constructor and adding no members.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace Zenvibex.Charging.PowerManagement.Service
{
	public class PowerManagementSettingsUpdater : SettingsUpdater
	{
		public PowerManagementSettingsUpdater(PowerManagementSettings settings) : base(settings)
		{
		}
	}
}
