/*
 * Wraps a tag string as a value whose Equals, hash and ==/!= operators ignore case under ordinal
 * rules, also when compared directly with a plain string on either side. Maybe turns a null string
 * into a null IdTag? instead of a tag that holds null.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
	public struct IdTag : IEquatable<IdTag>
	{
		/// <summary>
		/// The JsonProperty attribute makes Json.NET serialize this private member, under the name
		/// IdTagValue.
		/// </summary>
		[JsonProperty("IdTagValue")] private string _value { get; set; }

		public static IdTag? Maybe(string value) => value != null ? new IdTag(value) : default(IdTag?);

		public IdTag(string value)
		{
			_value = value;
		}

		public bool Equals(IdTag other)
		{
			return string.Equals(_value, other._value, StringComparison.OrdinalIgnoreCase);
		}

		public override bool Equals(object obj)
		{
			if (obj is IdTag other)
			{
				return Equals(other);
			}
			else
			{
				return false;
			}
		}

		public bool Equals(string other)
		{
			return string.Equals(_value, other, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			// Uses the same case-insensitive comparer as Equals, so "abc" and "ABC" hash alike.
			return StringComparer.OrdinalIgnoreCase.GetHashCode(_value);
		}

		public static bool operator ==(IdTag left, IdTag right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(IdTag left, IdTag right)
		{
			return !left.Equals(right);
		}

		public static bool operator ==(IdTag left, string right)
		{
			return left.Equals(right);
		}
		public static bool operator !=(IdTag left, string right)
		{
			return !left.Equals(right);
		}

		public static bool operator ==(string left, IdTag right)
		{
			return right.Equals(left);
		}

		public static bool operator !=(string left, IdTag right)
		{
			return !right.Equals(left);
		}

		public override string ToString()
		{
			// Returns the stored string with its original casing, or null for a default IdTag.
			return _value;
		}
	}
}
