/*
 * Holds three phase values and a separately stored Total, with element-wise arithmetic on all four
 * fields, an indexer that reaches Total at index 3, and a JSON converter that uses the same four
 * names. No operation recomputes Total from the phases. Addition, subtraction and scaling by a
 * float keep a matching Total matching, up to float rounding, while element-wise multiplication,
 * division and Abs can break the match. Phase3Total(Phase3, total) attaches a total to a Phase3,
 * and Phase3's Phase3Total constructor drops it.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
	/// <summary>
	/// Three phase values plus a total. The total is stored, not computed, so the operators do not
	/// keep it equal to L1+L2+L3.
	/// </summary>
	public struct Phase3Total
	{
		/// <summary>
		/// Never assigned, so every field, Total included, is zero.
		/// </summary>
		public static readonly Phase3Total Zero;
		public float L1;
		public float L2;
		public float L3;
		public float Total;

		public Phase3Total(float l1, float l2, float l3, float total)
		{
			L1 = l1;
			L2 = l2;
			L3 = l3;
			Total = total;
		}

		/// <summary>
		/// total is taken as given and not checked against the sum of p3.
		/// </summary>
		public Phase3Total(Phase3 p3, float total)
		{
			L1 = p3.L1;
			L2 = p3.L2;
			L3 = p3.L3;
			Total = total;
		}

		/// <summary>
		///	Enables index syntax: p3[phase] where phase in {0,1,2,3}
		/// </summary>
		public float this[int i]
		{
			get
			{
				switch (i)
				{
					case 1: return L2;
					case 2: return L3;
					case 3: return Total;
					// Any index outside 1..3 reads L1; there is no range check.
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
					// Any index outside 1..3 writes L1.
					default: L1 = value; break;
				}
			}
		}

		public static Phase3Total operator +(Phase3Total a)
		{
			return a;
		}

		public static Phase3Total operator -(Phase3Total a)
		{
			return new Phase3Total(-a.L1, -a.L2, -a.L3, -a.Total);
		}

		public static Phase3Total operator +(Phase3Total a, Phase3Total b)
		{
			return new Phase3Total(a.L1 + b.L1, a.L2 + b.L2, a.L3 + b.L3, a.Total + b.Total);
		}

		public static Phase3Total operator -(Phase3Total a, Phase3Total b)
		{
			return new Phase3Total(a.L1 - b.L1, a.L2 - b.L2, a.L3 - b.L3, a.Total - b.Total);
		}

		/// <summary>
		/// Total is multiplied like a fourth element, so it equals the sum of the phases only if
		/// the inputs make it so.
		/// </summary>
		public static Phase3Total operator *(Phase3Total a, Phase3Total b)
		{
			return new Phase3Total(a.L1 * b.L1, a.L2 * b.L2, a.L3 * b.L3, a.Total * b.Total);
		}

		public static Phase3Total operator *(float a, Phase3Total b)
		{
			return b * a;
		}

		public static Phase3Total operator *(Phase3Total a, float b)
		{
			return new Phase3Total(a.L1 * b, a.L2 * b, a.L3 * b, a.Total * b);
		}

		/// <summary>
		/// A zero divisor component gives Infinity or NaN.
		/// </summary>
		public static Phase3Total operator /(Phase3Total a, Phase3Total b)
		{
			// Per-field division breaks a matching Total: (2, 2, 2: 6) / (1, 1, 1: 3) gives (2, 2,
			// 2: 2).
			return new Phase3Total(a.L1 / b.L1, a.L2 / b.L2, a.L3 / b.L3, a.Total / b.Total);
		}

		/// <summary>
		/// Dividing every field by the same number keeps Total equal to the phase sum if it was
		/// equal before.
		/// </summary>
		public static Phase3Total operator /(Phase3Total a, float b)
		{
			return new Phase3Total(a.L1 / b, a.L2 / b, a.L3 / b, a.Total / b);
		}

		public static Phase3Total Min(Phase3Total a, Phase3Total b)
		{
			return new Phase3Total(System.Math.Min(a.L1, b.L1), System.Math.Min(a.L2, b.L2),
				System.Math.Min(a.L3, b.L3), System.Math.Min(a.Total, b.Total));
		}

		public static Phase3Total Max(Phase3Total a, Phase3Total b)
		{
			return new Phase3Total(System.Math.Max(a.L1, b.L1), System.Math.Max(a.L2, b.L2),
				System.Math.Max(a.L3, b.L3), System.Math.Max(a.Total, b.Total));
		}

		/// <summary>
		/// Min and Max include Total alongside the phases.
		/// </summary>
		public float Min()
		{
			return System.Math.Min(System.Math.Min(System.Math.Min(L1, L2), L3), Total);
		}

		public float Max()
		{
			return System.Math.Max(System.Math.Max(System.Math.Max(L1, L2), L3), Total);
		}

		/// <summary>
		/// Each field gets its own absolute value, so (5, -5, 0: 0).Abs() is (5, 5, 0: 0), whose
		/// phases sum to 10.
		/// </summary>
		public Phase3Total Abs()
		{
			return new Phase3Total(System.Math.Abs(L1),
				System.Math.Abs(L2), System.Math.Abs(L3), System.Math.Abs(Total));
		}

		/// <summary>
		/// Only the phases are permuted. Total stays in place.
		/// </summary>
		public Phase3Total Permuted(int i0, int i1, int i2)
		{
			// The final Total assignment undoes an index of 3, which would have written a phase
			// into Total.
			Phase3Total ret = this; ret[i0] = L1; ret[i1] = L2; ret[i2] = L3; ret.Total = Total; return ret;
		}

		public override string ToString()
		{
			return $"({L1}, {L2}, {L3}: {Total})";
		}
	}

	public class Phase3TotalConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(Phase3Total) ||
				objectType == typeof(Phase3Total?);
		}
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var val = (Phase3Total)value;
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
			// The test names the non-nullable type, so on a JSON null Phase3Total gets the
			// all-zero value and Phase3Total? gets null.
			if (reader.TokenType == JsonToken.Null)
				return objectType == typeof(Phase3Total) ? (object)default(Phase3Total) : null;
			Phase3Total ret = default;
			// Fields missing from the JSON stay zero, and the Total read from JSON is kept as is
			// even if it differs from the phase sum.
			while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
			{
				var propertyName = (string)reader.Value;
				if (reader.Read())
				{
					switch (propertyName)
					{
						case nameof(Phase3Total.L1):
							ret.L1 = serializer.Deserialize<float>(reader);
							break;
						case nameof(Phase3Total.L2):
							ret.L2 = serializer.Deserialize<float>(reader);
							break;
						case nameof(Phase3Total.L3):
							ret.L3 = serializer.Deserialize<float>(reader);
							break;
						case nameof(Phase3Total.Total):
							ret.Total = serializer.Deserialize<float>(reader);
							break;
					}
				}
			}
			return ret;
		}
	}
}
