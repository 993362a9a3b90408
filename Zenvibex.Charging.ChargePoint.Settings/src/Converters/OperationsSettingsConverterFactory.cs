/*
 * Builds the converter for the "Operations" settings set. The conversion tasks are listed in the
 * order of the version numbers in their names, from 2 up to 8. The list is handed, together with 9
 * and the read-only flag, to a SettingsConverterConfiguration. Each call creates new task
 * instances and a new converter.
 */
using System.Collections.Generic;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    public static class OperationsSettingsConverterFactory
    {
        public static SettingsConverter Create(bool readOnly = false)
        {
            // A new task belongs after the existing ones for its version. Each shown task names
            // its settings type in SettingsType, for example "EvsesSettings" or "DalSettings".
            var conversionTasks = new List<IConversionTask>{
                new EvsesSettingsConverterV2(),
                new CentralSystemCommunicationSettingsConverterV2(),
                new AuthorizationSettingsConverterV3(),
                new CentralSystemCommunicationSettingsConverterV3(),
                new SessionSettingsConverterV3(),
                new WebSettingsConverterV3(),
                new EvsesSettingsConverterV5(),
                new AuthorizationSettingsConverterV6(),
                new CentralSystemCommunicationSettingsConverterV6(),
                new WebSettingsConverterV6(),
                new EvsesSettingsConverterV7(),
                new AuthorizationSettingsConverterV7(),
                new CentralSystemCommunicationSettingsConverterV7(),
                new DalSettingsConverterV7(),
                new TimeSettingsConverterV7(),
                new GuiSettingsConverterV8(),
                new CentralSystemCommunicationSettingsConverterV8(),
                new EvseSettingsConverterV8(),
                new DalSettingsConverterV8()
            };

            // The readOnly argument is passed through unchanged, and it defaults to false.
            var converterConfig = new SettingsConverterConfiguration(9, readOnly, "Operations", conversionTasks);
            return new SettingsConverter(converterConfig);
        }
    }
}
