using System;
using System.Linq;
using System.Reflection;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    /// <summary>
    /// The first declared name of an enum value. Enum.ToString picks any of the names a value has,
    /// so a state with other names (EvseState.Available is also Unplugged) is reported by its own.
    /// </summary>
    internal static class EnumNames
    {
        public static string Name<T>(this T value) where T : struct, Enum
        {
            return typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static)
                            .FirstOrDefault(f => f.GetValue(null).Equals(value))?.Name ?? value.ToString();
        }
    }
}
