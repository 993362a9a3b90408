/*
 * Compares two objects by structure rather than by reference. DeepEquals settles nulls and exact
 * runtime type first, then dispatches: DateTime as UTC instants, List<> subclasses item by item,
 * IComparable by CompareTo, arrays element by element, other value types by Equals, and remaining
 * classes by public instance fields and properties. Each helper calls back into DeepEquals for
 * nested values, so the same rules apply at every depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zenvibex.Charging.Common
{
    public static class Comparer
    {
        public static bool DeepEquals(object a, object b)
        {
            // Two nulls are equal; a null and a non-null are not.
            if (a == null || b == null)
            {
                return a == b;
            }

            var at = a.GetType();
            var bt = b.GetType();

            // Exact runtime types must match, so a List<int> and an int[] with the same items, or
            // a base and a derived instance, are unequal.
            if (at != bt)
            {
                return false;
            }

            // Checked before IComparable, which DateTime implements, so a local and a UTC value
            // naming the same instant compare equal.
            if (at == typeof(DateTime))
            {
                return CompareDateTimes(a, b);
            }

            // Lists go before the IComparable and array branches, so a list type that also
            // implements IComparable is still compared item by item.
            if (IsSubclassOfGeneric(at, typeof(List<>)))
            {
                return CompareLists(a, b);
            }

            // Strings, numbers and enums end here.
            if (a is IComparable comparable)
            {
                return comparable.CompareTo(b) == 0;
            }

            if (at.IsArray)
            {
                return CompareArrays(a, b);
            }

            // Structs that aren't IComparable use their own Equals instead of a field walk.
            if (at.IsValueType)
            {
                return a.Equals(b);
            }

            return CompareClasses(a, b);
        }

        private static bool CompareDateTimes(object a, object b)
        {
            var atime = (DateTime)a;
            var btime = (DateTime)b;
            return atime.ToUniversalTime() == btime.ToUniversalTime();
        }

        private static bool CompareLists(object a, object b)
        {
            var at = a.GetType();
            var bt = b.GetType();

            var apis = at.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            var bpis = bt.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // Count is found by name among public instance properties and read by reflection.
            var apiCount = apis.FirstOrDefault(pi => pi.Name == "Count");
            var bpiCount = bpis.FirstOrDefault(pi => pi.Name == "Count");

            // will not use Linq .Count() because it does
            // not work well with lists of value types (eg. int)
            var ac = (int)apiCount.GetValue(a, null);
            var bc = (int)bpiCount.GetValue(b, null);

            if (ac != bc)
            {
                return false;
            }

            // Both indexers are looked up the same way; the loop passes a boxed int, which the int
            // indexer of List<> takes.
            var apii = GetIntIndexer(apis);
            var bpii = GetIntIndexer(bpis);

            for (var i = 0; i < ac; i++)
            {
                var index = new object[] { i };

                var ao = apii.GetValue(a, index);
                var bo = bpii.GetValue(b, index);

                var result = DeepEquals(ao, bo);

                if (!result)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first public property named Item whose first index parameter is int, short
        /// or long, or null when none matches.
        /// </summary>
        private static PropertyInfo GetIntIndexer(PropertyInfo[] propertyInfos)
        {
            var intType = typeof(int);
            var shortType = typeof(short);
            var longType = typeof(long);

            var indexers = propertyInfos.Select(pi => new
            {
                pi = pi,
                indexers = pi.GetIndexParameters()
            })
            .Where(a =>
                a.pi.Name == "Item" &&
                a.indexers.Length > 0 &&
                (a.indexers[0].ParameterType == intType ||
                    a.indexers[0].ParameterType == shortType ||
                    a.indexers[0].ParameterType == longType));

            return indexers.Select(a => a.pi)
                .FirstOrDefault();
        }

        private static bool CompareArrays(object a, object b)
        {
            var aa = (Array)a;
            var ba = (Array)b;

            // Lengths must match before elements are compared in index order; the first differing
            // element ends the loop.
            if (aa.Length != ba.Length)
            {
                return false;
            }

            for (var i = 0; i < aa.Length; i++)
            {
                var ao = aa.GetValue(i);
                var bo = ba.GetValue(i);

                var result = DeepEquals(ao, bo);

                if (!result)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts of public fields and properties must match first, then each member of a is paired
        /// with the same-named member of b.
        /// </summary>
        private static bool CompareClasses(object a, object b)
        {
            var at = a.GetType();
            var bt = b.GetType();

            var afis = at.GetFields(BindingFlags.Instance | BindingFlags.Public);
            var bfis = bt.GetFields(BindingFlags.Instance | BindingFlags.Public);

            if (afis.Length != bfis.Length)
            {
                return false;
            }

            var apis = at.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            var bpis = bt.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            if (apis.Length != bpis.Length)
            {
                return false;
            }

            foreach (var aField in afis)
            {
                var bField = bfis.FirstOrDefault(fi => fi.Name == aField.Name);

                if (bField == null)
                {
                    return false;
                }

                var ao = aField.GetValue(a);
                var bo = bField.GetValue(b);

                var result = DeepEquals(ao, bo);

                if (!result)
                {
                    return false;
                }
            }

            foreach (var aProp in apis)
            {
                var bProp = bpis.FirstOrDefault(pi => pi.Name == aProp.Name);

                if (bProp == null)
                {
                    return false;
                }

                var aIndexers = aProp.GetIndexParameters();
                var bIndexers = bProp.GetIndexParameters();

                if (aIndexers.Length != bIndexers.Length)
                {
                    return false;
                }

                // Only properties without index parameters have their values compared.
                if (aIndexers.Length == 0)
                {
                    var ao = aProp.GetValue(a, null);
                    var bo = bProp.GetValue(b, null);

                    var result = DeepEquals(ao, bo);

                    if (!result)
                    {
                        return false;
                    }
                }
                else
                {
                    throw new NotImplementedException();
                }
            }

            return true;
        }

        /// <summary>
        /// Walks the base-class chain up to object, so a class deriving from List&lt;Foo&gt; counts
        /// as List&lt;&gt;; interfaces are not checked.
        /// </summary>
        private static bool IsSubclassOfGeneric(Type type, Type generic)
        {
            if (type == null || type == typeof(object))
            {
                return false;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == generic)
            {
                return true;
            }

            return IsSubclassOfGeneric(type.BaseType, generic);
        }
    }
}
