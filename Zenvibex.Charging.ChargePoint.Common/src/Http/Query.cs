/*
 * Parses a request string of the form action, optional "/id", then "?name=value&..." into an
 * action, optional id fields and a case-sensitive name-to-value map, and offers typed lookups over
 * that map. Each lookup returns None when the key is missing or its text does not parse, and the
 * nullable lookups turn the literal text NULL into Some(null). FillObject uses these lookups to
 * set an object's public fields by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using Zenvibex.Charging.Common;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Common.Http
{
	public class Query : IEnumerable<KeyValuePair<string, string>>
	{
		public readonly string Action;
		public readonly string IdAsString;
		public long? IdAsLong;
		/// <summary>
		/// Uses the default case-sensitive comparer; a repeated name keeps its last value.
		/// </summary>
		readonly Dictionary<string, string> _args = new Dictionary<string, string>();

		public Query(string query)
		{
			// With no slash the whole string is the action plus its arguments, e.g. "status?a=1"
			// gives Action "status" and a=1.
			var nameValuePairsSeparatorOffset = query.IndexOf('/');
			if (nameValuePairsSeparatorOffset < 0)
			{
				Action = FillParamsAndReturnAction(query);
				return;
			}

			// With a slash, e.g. "order/42?x=1": Action is "order", the remainder "42?x=1" is
			// parsed, its leading part "42" gives IdAsLong 42, and IdAsString keeps the whole
			// remainder, arguments included.
			Action = query.Substring(0, nameValuePairsSeparatorOffset);
			try
			{
				var nameValuePairs = query.Substring(nameValuePairsSeparatorOffset + 1);
				if (!String.IsNullOrEmpty(nameValuePairs))
				{
					// TryParse leaves identifier at 0 when the leading part is not a number, so
					// IdAsLong is then 0 rather than null; after a trailing slash both id fields
					// stay null.
					long.TryParse(FillParamsAndReturnAction(nameValuePairs), out long identifier);
					IdAsString = nameValuePairs;
					IdAsLong = identifier;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reads form-style content such as "a=1&amp;b=x+y" into the same map (a=1, b="x y").
		/// Pairing is purely by position, so a value containing '=' shifts the later names and
		/// values, and a final unpaired item is dropped.
		/// </summary>
		public void FillParamsFromContent(String content)
		{
			var pairs = content.Split(new[] { '&', '=' });
			for(int i = 1; i < pairs.Length; i += 2)
			{
				var name = pairs[i - 1];
				// Plus signs become spaces before percent-decoding, so an encoded %2B still yields
				// a plus; names are stored without decoding.
				var value = Uri.UnescapeDataString(pairs[i].Replace('+', ' '));
				_args[name] = value;
			}
		}

		/// <summary>
		/// Splits on '?', '&amp;' and '=' alike, and index 0 is the action; text such as "a=1" with
		/// no '?' returns "a" as the action and adds no argument.
		/// </summary>
		private string FillParamsAndReturnAction(string query)
		{
			var pairs = query.Split(new[] { '?', '&', '=' });
			for (int i = 2; i < pairs.Length; i += 2)
			{
				// A repeated name keeps the last value, as in FillParamsFromContent.
				_args[pairs[i - 1]] = Uri.UnescapeDataString(pairs[i].Replace('+', ' '));
			}
			return pairs[0];
		}

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
		{
			return _args.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _args.GetEnumerator();
		}

		/// <summary>
		/// Gives None for a missing key, Some(null) for NULL, and otherwise the decoded text.
		/// </summary>
		public Option<string> this[string key]
		{
			get
			{
				if (_args.TryGetValue(key, out var value))
				{
					return Option.Some(value == "NULL" ? (string)null : value);
				}
				return Option.None;
			}
		}

		/// <summary>
		/// bool.TryParse accepts only true or false in any letter case, so "1" or NULL gives None.
		/// </summary>
		public Option<bool> AsBool(string key)
		{
			try
			{
				if (_args.TryGetValue(key, out var value) && bool.TryParse(value, out var bVal))
				{
					return Option.Some(bVal);
				}
			}
			catch
			{
			}

			return Option.None;
		}

		/// <summary>
		/// Three outcomes: None for a missing or unparsable value, Some(null) for NULL, and
		/// Some(value) otherwise; the other nullable lookups follow the same pattern.
		/// </summary>
		public Option<bool?> AsNullableBool(string key)
		{
			try
			{
				if (_args.TryGetValue(key, out var value))
				{
					if (value == "NULL")
					{
						return Option.Some<bool?>(null);
					}
					if (bool.TryParse(value, out var bVal))
					{
						return Option.Some<bool?>(bVal);
					}
				}
			}
			catch
			{
			}

			return Option.None;
		}

		public Option<int> AsInt(string key)
		{
			try
			{
				if (_args.TryGetValue(key, out var value) && int.TryParse(value, out var iVal))
				{
					return Option.Some(iVal);
				}
			}
			catch
			{
			}

			return Option.None;
		}

		public Option<int?> AsNullableInt(string key)
		{
			try
			{
				if (_args.TryGetValue(key, out var value))
				{
					if (value == "NULL")
					{
						return Option.Some<int?>(null);
					}
					if (int.TryParse(value, out var iVal))
					{
						return Option.Some<int?>(iVal);
					}
				}
			}
			catch
			{
			}

			return Option.None;
		}

		public Option<long> AsLong(string key)
		{
			try
			{
				if (_args.TryGetValue(key, out var value) && long.TryParse(value, out var iVal))
				{
					return Option.Some(iVal);
				}
			}
			catch
			{
			}

			return Option.None;
		}

		public Option<long?> AsNullableLong(string key)
		{
			try
			{
				if (_args.TryGetValue(key, out var value))
				{
					if (value == "NULL")
					{
						return Option.Some<long?>(null);
					}
					if (long.TryParse(value, out var iVal))
					{
						return Option.Some<long?>(iVal);
					}
				}
			}
			catch
			{
			}

			return Option.None;
		}

		/// <summary>
		/// Like the integer lookups, this parses with the current culture's number rules, so which
		/// decimal separator is accepted depends on the machine's culture.
		/// </summary>
		public Option<float> AsFloat(string key)
		{
			try
			{
				if (_args.TryGetValue(key, out var value) && float.TryParse(value, out var iVal))
				{
					return Option.Some(iVal);
				}
			}
			catch
			{
			}

			return Option.None;
		}

		public Option<float?> AsNullableFloat(string key)
		{
			try
			{
				if (_args.TryGetValue(key, out var value))
				{
					if (value == "NULL")
					{
						return Option.Some<float?>(null);
					}
					if (float.TryParse(value, out var iVal))
					{
						return Option.Some<float?>(iVal);
					}
				}
			}
			catch
			{ }

			return Option.None;
		}

		public Option<TimeSpan> AsTimeSpan(string key)
		{
			try
			{
				if (_args.TryGetValue(key, out var value) && TimeSpan.TryParse(value, out var tsVal))
				{
					return Option.Some(tsVal);
				}
			}
			catch
			{ }

			return Option.None;
		}

		public Option<TimeSpan?> AsNullableTimeSpan(string key)
		{
			try
			{
				if (_args.TryGetValue(key, out var value))
				{
					if (value == "NULL")
					{
						return Option.Some<TimeSpan?>(null);
					}
					if (TimeSpan.TryParse(value, out var tsVal))
					{
						return Option.Some<TimeSpan?>(tsVal);
					}
				}
			}
			catch
			{ }

			return Option.None;
		}

		/// <summary>
		/// Parses with invariant formats; text with no offset is taken as UTC, and ToUniversalTime
		/// makes the result's Kind Utc.
		/// </summary>
		public Option<DateTime> AsDateTime(string key)
		{
			try
			{
				if (_args.TryGetValue(key, out var value) &&
					DateTime.TryParse(value, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeUniversal, out var dtVal))
				{
					return Option.Some(dtVal.ToUniversalTime());
				}
			}
			catch
			{ }

			return Option.None;
		}

		/// <summary>
		/// Unlike AsDateTime, the parsed value does not go through ToUniversalTime; FillField uses
		/// this lookup for DateTime fields.
		/// </summary>
		public Option<DateTime?> AsNullableDateTime(string key)
		{
			try
			{
				if (_args.TryGetValue(key, out var value))
				{
					if (value == "NULL")
					{
						return Option.Some<DateTime?>(null);
					}
					if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dtVal))
					{
						return Option.Some<DateTime?>(dtVal);
					}
				}
			}
			catch
			{ }

			return Option.None;
		}

		/// <summary>
		/// Enum.TryParse here is case-sensitive and also accepts numeric text, even a number with
		/// no named member.
		/// </summary>
		public Option<TEnum> As<TEnum>(string key)
			where TEnum : struct
		{
			try
			{
				if (_args.TryGetValue(key, out var value) && Enum.TryParse<TEnum>(value, false, out var enumValue))
				{
					return Option.Some(enumValue);
				}
			}
			catch
			{ }

			return Option.None;
		}

		public Option<TEnum?> AsNullable<TEnum>(string key)
			where TEnum : struct
		{
			try
			{
				if (_args.TryGetValue(key, out var value))
				{
					if (value == "NULL")
					{
						return Option.Some<TEnum?>(null);
					}
					if (Enum.TryParse<TEnum>(value, false, out var enumValue))
					{
						return Option.Some<TEnum?>(enumValue);
					}
				}
			}
			catch
			{ }

			return Option.None;
		}

		/// <summary>
		/// Sets each public field of o from the map, keyed by the field name or its JsonProperty
		/// name; a field whose key is absent or whose text does not parse keeps its value. A
		/// Nullable&lt;T&gt; field fails the direct type match and is retried with T, e.g. an int?
		/// field is read through AsNullableInt, so NULL stores null. Any other type throws
		/// SerializationException.
		/// </summary>
		public T FillObject<T>(T o)
		{
			var type = typeof(T);
			foreach (var fi in type.GetFields())
			{
				if (!FillField(o, fi, fi.FieldType))
				{
					if (fi.FieldType.IsGenericType && fi.FieldType.GetGenericTypeDefinition() == typeof(Nullable<>))
					{
						var expectedType = fi.FieldType.GetGenericArguments()[0];
						if (FillField(o, fi, expectedType))
						{
							continue;
						}
					}
					throw new SerializationException("Unsupported field type " + fi.FieldType.FullName);
				}
			}
			return o;
		}

		/// <summary>
		/// Returns true for every type it handles, even when nothing was set; false sends
		/// FillObject to its Nullable retry or its exception.
		/// </summary>
		bool FillField(object o, FieldInfo fieldInfo, Type expectedType)
		{
			string fieldName = fieldInfo.Name;
			var jsonPropAttributes = fieldInfo.GetCustomAttributes(typeof(JsonPropertyAttribute), false);
			if (jsonPropAttributes.Length != 0)
			{
				fieldName = ((JsonPropertyAttribute)jsonPropAttributes[0]).PropertyName ?? fieldName;
			}

			if (expectedType == typeof(bool))
			{
				var val = AsNullableBool(fieldName);
				if (val.HasValue)
				{
					fieldInfo.SetValue(o, val.Value);
				}
				return true;
			}
			if (expectedType == typeof(int))
			{
				var val = AsNullableInt(fieldName);
				if (val.HasValue)
				{
					fieldInfo.SetValue(o, val.Value);
				}
				return true;
			}
			if (expectedType == typeof(long))
			{
				var val = AsNullableLong(fieldName);
				if (val.HasValue)
				{
					fieldInfo.SetValue(o, val.Value);
				}
				return true;
			}
			if (expectedType == typeof(float))
			{
				var val = AsNullableFloat(fieldName);
				if (val.HasValue)
				{
					fieldInfo.SetValue(o, val.Value);
				}
				return true;
			}
			if (expectedType == typeof(TimeSpan))
			{
				var val = AsNullableTimeSpan(fieldName);
				if (val.HasValue)
				{
					fieldInfo.SetValue(o, val.Value);
				}
				return true;
			}
			if (expectedType == typeof(DateTime))
			{
				var val = AsNullableDateTime(fieldName);
				if (val.HasValue)
				{
					fieldInfo.SetValue(o, val.Value);
				}
				return true;
			}
			// Strings go through the indexer, so NULL stores a null reference.
			if (expectedType == typeof(string))
			{
				var val = this[fieldName];
				if (val.HasValue)
				{
					fieldInfo.SetValue(o, val.Value);
				}
				return true;
			}
			// Enum.Parse is case-sensitive here and throws on text that names no member; that
			// exception leaves FillObject with only the fields set before it.
			if (expectedType.IsEnum)
			{
				if (_args.TryGetValue(fieldName, out var value))
				{
					var enumVal = Enum.Parse(expectedType, value);
					fieldInfo.SetValue(o, enumVal);
				}
				return true;
			}

			return false;
		}
	}

}
