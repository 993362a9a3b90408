/*
 * Holds a date without a year as Month and Day, with equality and ordering, and lets a DateTime's
 * month and day be compared with it. MonthDayConverter writes it as a JSON object with Month and
 * Day and reads it back starting from January 1, so a missing property keeps 1 rather than 0.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
	public struct MonthDay : IEquatable<MonthDay>, IComparable<MonthDay>
	{
		public int Month;
		public int Day;

		public MonthDay(int month, int day)
		{
			Month = month;
			Day = day;
		}

		public static bool operator ==(MonthDay a, MonthDay b)
			=> a.Equals(b);

		public static bool operator !=(MonthDay a, MonthDay b)
			=> !a.Equals(b);

		public static bool operator <(MonthDay a, MonthDay b)
			=> a.CompareTo(b) < 0;

		public static bool operator >(MonthDay a, MonthDay b)
			=> a.CompareTo(b) > 0;

		public int CompareTo(MonthDay other)
		{
			// Weighs the month difference by 100 so that it outweighs any day difference: (3,1)
			// against (2,28) gives 100 - 27 = 73, which is positive. Only the sign is meaningful.
			return (Month - other.Month) * 100 + (Day - other.Day);
		}

		public bool Equals(MonthDay other)
		{
			return Month == other.Month && Day == other.Day;
		}

		public override bool Equals(object obj)
		{
			if (obj is MonthDay other)
			{
				return Equals(other);
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Compares month and day only; year and time of day are ignored. For 2024-03-05, &lt;
		/// (3,10) is true, and on the same month and day both &lt; and &gt; are false.
		/// </summary>
		public static bool operator <(DateTime a, MonthDay b)
		{
			return a.Month < b.Month || (a.Month == b.Month && a.Day < b.Day);
		}
		public static bool operator >(DateTime a, MonthDay b)
		{
			return a.Month > b.Month || (a.Month == b.Month && a.Day > b.Day);
		}

		public override int GetHashCode()
		{
			// Falls back to the runtime's default struct hash over the fields.
			return base.GetHashCode();
		}
	}

	public class MonthDayConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(MonthDay) ||
				objectType == typeof(MonthDay?);
		}
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var val = (MonthDay)value;
			writer.WriteStartObject();
			writer.WritePropertyName(nameof(val.Month));
			serializer.Serialize(writer, val.Month);
			writer.WritePropertyName(nameof(val.Day));
			serializer.Serialize(writer, val.Day);
			writer.WriteEndObject();
		}
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Starts at January 1, unlike default(MonthDay) which is 0/0; a JSON null for the
			// non-nullable type also returns January 1.
			var ret = new MonthDay(1, 1);
			if (reader.TokenType == JsonToken.Null)
			{
				return objectType == typeof(MonthDay?) ? null : (object)ret;
			}
			while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
			{
				var propertyName = (string)reader.Value;
				if (reader.Read())
				{
					switch (propertyName)
					{
						case nameof(MonthDay.Month):
							ret.Month = serializer.Deserialize<int>(reader);
							break;
						case nameof(MonthDay.Day):
							ret.Day = serializer.Deserialize<int>(reader);
							break;
					}
				}
			}
			return ret;
		}
	}
}
