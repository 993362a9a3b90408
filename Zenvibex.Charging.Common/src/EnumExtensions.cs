/*
 * Breaks enum values into the members that make them up, reading members by reflection. GetFlags
 * may pick any member, composites included; GetIndividualFlags picks only single-bit members, so
 * the same value can yield different lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zenvibex.Charging.Common
{
    public static class EnumExtensions
    {
        public static IEnumerable<Enum> GetValues(this Enum enumeration)
        {
            var enums = new List<Enum>();

            foreach (var field in enumeration.GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                enums.Add((Enum)field.GetValue(enumeration));
            }



            return enums;
        }

        public static IEnumerable<Enum> GetFlags(this Enum value)
            => GetFlags(value, GetValues(value).ToList());

        public static IEnumerable<Enum> GetIndividualFlags(this Enum value)
            => GetFlags(value, GetFlagValues(value).ToList());

        /// <summary>
        /// Works from the last candidate down, taking each mask fully contained in the remaining
        /// bits. With A=1, B=2, C=3 and value 3, all members yield [C]; single-bit members yield
        /// [A, B].
        /// </summary>
        private static IEnumerable<Enum> GetFlags(Enum value, IList<Enum> values)
        {
            var bits = Convert.ToUInt64(value);
            var results = new List<Enum>();
            for (var i = values.Count - 1; i >= 0; i--)
            {
                var mask = Convert.ToUInt64(values[i]);
                if (i == 0 && mask == 0L)
                    break;
                if ((bits & mask) == mask)
                {
                    results.Add(values[i]);
                    bits -= mask;
                }
            }
            // Bits no candidate covers make the whole result empty.
            if (bits != 0L)
                return Enumerable.Empty<Enum>();
            if (Convert.ToUInt64(value) != 0L)
                return results.Reverse<Enum>();
            // Zero yields the first member only when that member is zero.
            if (bits == Convert.ToUInt64(value) && values.Count > 0 && Convert.ToUInt64(values[0]) == 0L)
                return values.Take(1);
            return Enumerable.Empty<Enum>();
        }

        /// <summary>
        /// Climbs through powers of two, so members must ascend: with 1, 2, 3, 4 it yields 1, 2 and
        /// 4.
        /// </summary>
        private static IEnumerable<Enum> GetFlagValues(Enum enumValue)
        {
            var flag = 0x1UL;
            foreach (var enumMember in GetValues(enumValue))
            {
                var value = Convert.ToUInt64(enumMember);
                if (value == 0L)
                    continue;

                while (flag < value)
                    flag <<= 1;

                if (flag == value)
                    yield return enumMember;

            }
        }
    }
}
