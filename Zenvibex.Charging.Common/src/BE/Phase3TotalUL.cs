/*
 * Holds unsigned 64-bit per-phase values L1 to L3 plus a separately stored Total, which nothing
 * here recomputes from the phases. It supports an indexer, addition, subtraction, and Diff, which
 * builds a Phase3Total from the four differences. Phase3TotalULConverter writes all four as JSON
 * properties and reads them back, with any missing property staying 0.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
	public struct Phase3TotalUL
	{
		/// <summary>
		/// Never assigned, so all four fields are 0.
		/// </summary>
		public static readonly Phase3TotalUL Zero;
		public ulong L1;
		public ulong L2;
		public ulong L3;
		public ulong Total;

		public Phase3TotalUL(ulong l1, ulong l2, ulong l3, ulong total)
		{
			L1 = l1;
			L2 = l2;
			L3 = l3;
			Total = total;
		}

		/// <summary>
		///	Enables index syntax: p3[phase] where phase in {0,1,2,3}
		/// </summary>
		public ulong this[int i]
		{
			// Index 3 selects Total; any index outside 1 to 3 falls back to L1.
			get
			{
				switch (i)
				{
					case 1: return L2;
					case 2: return L3;
					case 3: return Total;
					default: return L1;
				}
			}
			set
			{
				switch (i)
				{
					case 1: L2 = value; break;
					case 2: L3 = value; break;
					case 3: Total = value; break;
					default: L1 = value; break;
				}
			}
		}

		public static Phase3TotalUL operator +(Phase3TotalUL a)
		{
			return a;
		}

		public static Phase3TotalUL operator +(Phase3TotalUL a, Phase3TotalUL b)
		{
			return new Phase3TotalUL(a.L1 + b.L1, a.L2 + b.L2, a.L3 + b.L3, a.Total + b.Total);
		}

		/// <summary>
		/// ulong subtraction cannot go negative: in an unchecked context 5 - 7 wraps to
		/// 18446744073709551614, and in a checked context it throws.
		/// </summary>
		public static Phase3TotalUL operator -(Phase3TotalUL a, Phase3TotalUL b)
		{
			return new Phase3TotalUL(a.L1 - b.L1, a.L2 - b.L2, a.L3 - b.L3, a.Total - b.Total);
		}

		public override string ToString()
		{
			return $"({L1}, {L2}, {L3}: {Total})";
		}

		/// <summary>
		/// Each difference is computed in ulong before Phase3Total receives it, so when other is
		/// larger the same wrap or throw applies as for the minus operator.
		/// </summary>
		public Phase3Total Diff(Phase3TotalUL other)
		{
			return new Phase3Total(
				L1 - other.L1,
				L2 - other.L2,
				L3 - other.L3,
				Total - other.Total);
		}
	}

	public class Phase3TotalULConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(Phase3TotalUL) ||
				objectType == typeof(Phase3TotalUL?);
		}
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var val = (Phase3TotalUL)value;
			writer.WriteStartObject();
			writer.WritePropertyName(nameof(val.L1));
			serializer.Serialize(writer, val.L1);
			writer.WritePropertyName(nameof(val.L2));
			serializer.Serialize(writer, val.L2);
			writer.WritePropertyName(nameof(val.L3));
			serializer.Serialize(writer, val.L3);
			writer.WritePropertyName(nameof(val.Total));
			serializer.Serialize(writer, val.Total);
			writer.WriteEndObject();
		}
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// A JSON null returns null for the nullable type and all zeros otherwise.
			if (reader.TokenType == JsonToken.Null)
				return objectType == typeof(Phase3TotalUL?) ? null : (object)default(Phase3TotalUL);
			Phase3TotalUL ret = default;
			while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
			{
				var propertyName = (string)reader.Value;
				if (reader.Read())
				{
					switch (propertyName)
					{
						case nameof(Phase3TotalUL.L1):
							ret.L1 = serializer.Deserialize<ulong>(reader);
							break;
						case nameof(Phase3TotalUL.L2):
							ret.L2 = serializer.Deserialize<ulong>(reader);
							break;
						case nameof(Phase3TotalUL.L3):
							ret.L3 = serializer.Deserialize<ulong>(reader);
							break;
						case nameof(Phase3TotalUL.Total):
							ret.Total = serializer.Deserialize<ulong>(reader);
							break;
					}
				}
			}
			return ret;
		}
	}
}
