using System;

namespace Zenvibex.Charging.Common.Settings
{
    /// <summary>
    /// A change of this setting takes effect only after a restart.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class RestartRequiredAttribute : Attribute
    {
    }

    /// <summary>
    /// This setting cannot be changed through the settings updater.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ReadonlyAttribute : Attribute
    {
    }

    /// <summary>
    /// The value of this setting is secret and is shown masked.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ObfuscateAttribute : Attribute
    {
    }
}
