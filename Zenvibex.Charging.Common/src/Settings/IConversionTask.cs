/*
 * Converts serialized settings text of one settings type into a given output version.
 */
using System;

namespace Zenvibex.Charging.Common.Settings
{
    public interface IConversionTask
    {
        public string SettingsType { get; }
        public int OutputVersion { get; }
        public string Convert(string oldSettings);
    }
}
