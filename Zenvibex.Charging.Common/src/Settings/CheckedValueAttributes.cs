using System;
using System.Net;
using System.Net.Sockets;

namespace Zenvibex.Charging.Common.Settings
{
    /// <summary>
    /// An integer value from Min to Max, both included.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class IntRangeAttribute : Attribute, ICheckedValueAttribute
    {
        public int Min { get; }
        public int Max { get; }

        public IntRangeAttribute(int min, int max)
        {
            Min = min;
            Max = max;
        }

        public bool Check(object value)
        {
            if (value == null) return true;
            var v = Convert.ToInt64(value);
            return v >= Min && v <= Max;
        }
    }

    /// <summary>
    /// A floating point value from Min to Max, both included.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class FloatRangeAttribute : Attribute, ICheckedValueAttribute
    {
        public double Min { get; }
        public double Max { get; }

        public FloatRangeAttribute(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public bool Check(object value)
        {
            if (value == null) return true;
            var v = Convert.ToDouble(value);
            return v >= Min && v <= Max;
        }
    }

    /// <summary>
    /// A time span from Min to Max seconds, both included.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class TimeSpanRangeAttribute : Attribute, ICheckedValueAttribute
    {
        public TimeSpan Min { get; }
        public TimeSpan Max { get; }

        public TimeSpanRangeAttribute(double minSeconds, double maxSeconds)
        {
            Min = TimeSpan.FromSeconds(minSeconds);
            Max = TimeSpan.FromSeconds(maxSeconds);
        }

        public bool Check(object value)
        {
            if (value == null) return true;
            var v = (TimeSpan)value;
            return v >= Min && v <= Max;
        }
    }

    /// <summary>
    /// A time span that is either exactly Isolated or from Min to Max seconds; for example
    /// (0, 5, 3600) allows 0, or 5 to 3600 s.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SemicontTimeSpanAttribute : Attribute, ICheckedValueAttribute
    {
        public TimeSpan Isolated { get; }
        public TimeSpan Min { get; }
        public TimeSpan Max { get; }

        public SemicontTimeSpanAttribute(double isolatedSeconds, double minSeconds, double maxSeconds)
        {
            Isolated = TimeSpan.FromSeconds(isolatedSeconds);
            Min = TimeSpan.FromSeconds(minSeconds);
            Max = TimeSpan.FromSeconds(maxSeconds);
        }

        public bool Check(object value)
        {
            if (value == null) return true;
            var v = (TimeSpan)value;
            return v == Isolated || v >= Min && v <= Max;
        }
    }

    /// <summary>
    /// A value that is a defined member of its enum.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class EnumRangeAttribute : Attribute, ICheckedValueAttribute
    {
        public bool Check(object value)
        {
            return value != null && value.GetType().IsEnum && Enum.IsDefined(value.GetType(), value);
        }
    }

    /// <summary>
    /// An IPv4 address.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class IPRange : Attribute, ICheckedValueAttribute
    {
        public bool Check(object value)
        {
            return IsIPv4(value);
        }

        internal static bool IsIPv4(object value)
        {
            var text = value as string;
            return text != null && text.Split('.').Length == 4 && IPAddress.TryParse(text, out var address)
                   && address.AddressFamily == AddressFamily.InterNetwork;
        }
    }

    /// <summary>
    /// An IPv4 address or the empty string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class IPRangeOrEmpty : Attribute, ICheckedValueAttribute
    {
        public bool Check(object value)
        {
            return value == null || (string)value == string.Empty || IPRange.IsIPv4(value);
        }
    }
}
