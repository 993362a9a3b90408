/*
 * Holds one configuration key and its string value, with a read-only flag.
 */
namespace Zenvibex.Charging.Common.BE
{
    public class ConfigurationSetting
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public bool IsReadonly { get; set; }
    }
}
