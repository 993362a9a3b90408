/*
 * Flattens a settings object tree into path and value entries by reflection, either as
 * ConfigurationSetting items for the web API or as a text file describing each setting. Both
 * public methods share Walk, which visits readable public properties depth-first and hands every
 * value-typed leaf, or array of such values, to a callback with its path and PropertyInfo. Nested
 * objects add a dot to the path and list elements add an index. Masking, the read-only flag and
 * the range text all come from attributes on the property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	/// <summary>
	/// Lists every setting of a settings tree by its SettingsUpdater path ("A.B[2].C").
	/// </summary>
	public static class SettingsLister
	{
		private const string Masked = "********************";

		/// <summary>
		/// Adds one entry per leaf value, keyed by path; arrays of values are joined with commas and
		/// [Obfuscate] values are masked, as SettingsUpdater.Get gives them.
		/// </summary>
		public static void GetPropertyValues(List<ConfigurationSetting> list, object node, string prefix)
		{
			Walk(node, prefix, (key, prop, value) => list.Add(new ConfigurationSetting
			{
				Key = key,
				Value = Has<ObfuscateAttribute>(prop) ? Masked : Format(value),
				IsReadonly = Has<ReadonlyAttribute>(prop)
			}));
		}

		/// <summary>
		/// Writes one line per setting: path, type, default value, allowed range and whether a
		/// change needs a restart or is refused.
		/// </summary>
		public static void SaveSettingsDescriptionsToFile(ChargePointSettings settings, string path)
		{
			var text = new StringBuilder();
			Walk(settings, "", (key, prop, value) =>
			{
				var type = prop.PropertyType;
				// Only the first checked-value attribute that Describe knows is used; attributes
				// it does not know give null and are passed over.
				var range = prop.GetCustomAttributes(typeof(ICheckedValueAttribute), true).Select(Describe).FirstOrDefault(d => d != null);
				var element = type.IsArray ? type.GetElementType() : type;
				// Enums and enum arrays without a range attribute list their member names instead,
				// e.g. "A|B|C" for an enum with members A, B and C.
				if (range == null && element.IsEnum)
					range = string.Join("|", Enum.GetNames(element));

				// The value printed as the default is whatever the given settings object holds at
				// this point.
				text.Append(key).Append("; ").Append(type.Name)
					.Append("; default: ").Append(Has<ObfuscateAttribute>(prop) ? Masked : Format(value));
				if (range != null)
					text.Append("; range: ").Append(range);
				if (Has<ReadonlyAttribute>(prop))
					text.Append("; readonly");
				if (Has<RestartRequiredAttribute>(prop))
					text.Append("; restart required");
				text.AppendLine();
			});
			File.WriteAllText(path, text.ToString());
		}

		private static void Walk(object node, string prefix, Action<string, PropertyInfo, object> leaf)
		{
			if (node == null)
				return;

			foreach (var prop in node.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				// Indexers are skipped because GetValue cannot read them without arguments.
				if (!prop.CanRead || prop.GetIndexParameters().Length > 0)
					continue;

				var key = prefix + prop.Name;
				var value = prop.GetValue(node);
				var type = prop.PropertyType;

				// Strings and arrays of values are leaves; string[] is caught here before the
				// IList branch below.
				if (IsValue(type) || (type.IsArray && IsValue(type.GetElementType())))
				{
					leaf(key, prop, value);
				}
				else if (value is IList items)
				{
					// Each element gets its index in the prefix: element 2 of list property B
					// under A gives "A.B[2]." to its own properties.
					for (int i = 0; i < items.Count; i++)
						Walk(items[i], $"{key}[{i}].", leaf);
				}
				else
				{
					// A null sub-object ends its branch at the top of Walk and contributes no
					// entries.
					Walk(value, key + ".", leaf);
				}
			}
		}

		private static bool IsValue(Type type)
		{
			// Nullable types count as their underlying type, so int? is a leaf like int.
			type = Nullable.GetUnderlyingType(type) ?? type;
			return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
				|| type == typeof(TimeSpan) || type == typeof(DateTime) || type == typeof(DateTimeOffset);
		}

		/// <summary>
		/// An array {1, 2} becomes "1,2"; a null value stays null.
		/// </summary>
		private static string Format(object value) =>
			value is Array array ? string.Join(",", array.Cast<object>()) : value?.ToString();

		/// <summary>
		/// Inherited attributes are not looked at here, while the range lookup above passes true.
		/// </summary>
		private static bool Has<T>(PropertyInfo prop) => prop.GetCustomAttributes(typeof(T), false).Length > 0;

		/// <summary>
		/// Unknown attributes give null, which the caller reads as no range.
		/// </summary>
		private static string Describe(object attribute) => attribute switch
		{
			IntRangeAttribute r => $"{r.Min}..{r.Max}",
			FloatRangeAttribute r => $"{r.Min}..{r.Max}",
			TimeSpanRangeAttribute r => $"{r.Min.TotalSeconds}..{r.Max.TotalSeconds} s",
			SemicontTimeSpanAttribute r => $"{r.Isolated.TotalSeconds} or {r.Min.TotalSeconds}..{r.Max.TotalSeconds} s",
			IPRangeOrEmpty _ => "IPv4 address or empty",
			IPRange _ => "IPv4 address",
			_ => null
		};
	}
}
