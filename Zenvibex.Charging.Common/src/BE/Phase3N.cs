/*
 * Holds three phase values plus a neutral value N and applies every operation to all four fields
 * element by element, treating N like a fourth phase except in Permuted and GetPhaseUsed.
 * Phase3N(Phase3, n) adds a neutral value to a Phase3, and Phase3's own Phase3N constructor drops
 * it again. GetPhaseUsed maps the phase values to a PhaseUsed case by comparing each one with a
 * cutoff. Phase3NConverter writes the fields as a JSON object with properties L1, L2, L3 and N,
 * and reads them back under the same names.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
	/// <summary>
	/// Three phase values plus a neutral value N. All arithmetic treats N as a fourth element.
	/// </summary>
	public struct Phase3N
	{
		/// <summary>
		/// Never assigned, so all four fields, N included, are zero.
		/// </summary>
		public static readonly Phase3N Zero;
		public float L1;
		public float L2;
		public float L3;
		public float N;

		public Phase3N(float l1, float l2, float l3, float n)
		{
			L1 = l1;
			L2 = l2;
			L3 = l3;
			N = n;
		}

		/// <summary>
		/// N is not derived from the phases; the caller supplies it.
		/// </summary>
		public Phase3N(Phase3 p3, float n)
		{
			L1 = p3.L1;
			L2 = p3.L2;
			L3 = p3.L3;
			N = n;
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
					case 3: return N;
					// Any index outside 1..3, such as -1 or 4, reads L1 rather than throwing.
					default: return L1;
				}
			}
			set
			{
				switch (i)
				{
					case 1: L2 = value; break;
					case 2: L3 = value; break;
					case 3: N = value; break;
					// Any index outside 1..3 writes L1, so a bad index silently overwrites L1.
					default: L1 = value; break;
				}
			}
		}

		public static Phase3N operator +(Phase3N a)
		{
			return a;
		}

		public static Phase3N operator -(Phase3N a)
		{
			return new Phase3N(-a.L1, -a.L2, -a.L3, -a.N);
		}

		public static Phase3N operator +(Phase3N a, Phase3N b)
		{
			return new Phase3N(a.L1 + b.L1, a.L2 + b.L2, a.L3 + b.L3, a.N + b.N);
		}

		public static Phase3N operator -(Phase3N a, Phase3N b)
		{
			return new Phase3N(a.L1 - b.L1, a.L2 - b.L2, a.L3 - b.L3, a.N - b.N);
		}

		/// <summary>
		/// Multiplies field by field, N included; this is not a dot or cross product.
		/// </summary>
		public static Phase3N operator *(Phase3N a, Phase3N b)
		{
			return new Phase3N(a.L1 * b.L1, a.L2 * b.L2, a.L3 * b.L3, a.N * b.N);
		}

		public static Phase3N operator *(float a, Phase3N b)
		{
			return b * a;
		}

		public static Phase3N operator *(Phase3N a, float b)
		{
			return new Phase3N(a.L1 * b, a.L2 * b, a.L3 * b, a.N * b);
		}

		/// <summary>
		/// A zero divisor component gives Infinity or NaN.
		/// </summary>
		public static Phase3N operator /(Phase3N a, Phase3N b)
		{
			return new Phase3N(a.L1 / b.L1, a.L2 / b.L2, a.L3 / b.L3, a.N / b.N);
		}

		public static Phase3N operator /(Phase3N a, float b)
		{
			return new Phase3N(a.L1 / b, a.L2 / b, a.L3 / b, a.N / b);
		}

		public static Phase3N Min(Phase3N a, Phase3N b)
		{
			return new Phase3N(System.Math.Min(a.L1, b.L1), System.Math.Min(a.L2, b.L2),
				System.Math.Min(a.L3, b.L3), System.Math.Min(a.N, b.N));
		}

		public static Phase3N Max(Phase3N a, Phase3N b)
		{
			return new Phase3N(System.Math.Max(a.L1, b.L1), System.Math.Max(a.L2, b.L2),
				System.Math.Max(a.L3, b.L3), System.Math.Max(a.N, b.N));
		}

		/// <summary>
		/// N competes with the phases, so (10, 10, 10; 2).Min() is 2.
		/// </summary>
		public float Min()
		{
			return System.Math.Min(System.Math.Min(System.Math.Min(L1, L2), L3), N);
		}

		public float Max()
		{
			return System.Math.Max(System.Math.Max(System.Math.Max(L1, L2), L3), N);
		}

		public Phase3N Abs()
		{
			return new Phase3N(System.Math.Abs(L1),
				System.Math.Abs(L2), System.Math.Abs(L3),
				System.Math.Abs(N));
		}

		/// <summary>
		/// The neutral value is counted in the sum.
		/// </summary>
		public float Sum()
		{
			return L1 + L2 + L3 + N;
		}

		/// <summary>
		/// Only the phases are permuted. N always stays in place.
		/// </summary>
		public Phase3N Permuted(int i0, int i1, int i2)
		{
			// ret starts as a copy of this, so N is already in place. The final assignment
			// restores N when an index of 3 was passed, because that index would otherwise write a
			// phase into N.
			Phase3N ret = this; ret[i0] = L1; ret[i1] = L2; ret[i2] = L3; ret.N = N; return ret;
		}

		/// <summary>
		/// A phase counts as in use only when its value is strictly above cutoff. With the default
		/// 0, zero or negative values count as unused. Example: (6, 0, 6; 0) gives L13. When no
		/// phase is above cutoff, the result is Unknown; N is not checked.
		/// </summary>
		public PhaseUsed GetPhaseUsed(float cutoff = 0)
		{
			// The nested tests cover all eight in-use combinations of L1, L2 and L3, in that
			// order.
			if (L1 > cutoff)
			{
				if (L2 > cutoff)
				{
					if (L3 > cutoff)
						return PhaseUsed.L123;
					else
						return PhaseUsed.L12;
				}
				else
				{
					if (L3 > cutoff)
						return PhaseUsed.L13;
					else
						return PhaseUsed.L1;
				}
			}
			else
			{
				if (L2 > cutoff)
				{
					if (L3 > cutoff)
						return PhaseUsed.L23;
					else
						return PhaseUsed.L2;
				}
				else
				{
					if (L3 > cutoff)
						return PhaseUsed.L3;
					else
						return PhaseUsed.Unknown;
				}
			}
		}

		public override string ToString()
		{
			return $"({L1}, {L2}, {L3}; {N})";
		}
	}

	public class Phase3NConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(Phase3N) ||
				objectType == typeof(Phase3N?);
		}
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var val = (Phase3N)value;
			writer.WriteStartObject();
			writer.WritePropertyName(nameof(val.L1));
			serializer.Serialize(writer, val.L1);
			writer.WritePropertyName(nameof(val.L2));
			serializer.Serialize(writer, val.L2);
			writer.WritePropertyName(nameof(val.L3));
			serializer.Serialize(writer, val.L3);
			writer.WritePropertyName(nameof(val.N));
			serializer.Serialize(writer, val.N);
			writer.WriteEndObject();
		}
		/// <summary>
		/// Property names are matched by exact, case-sensitive comparison with the field names, so
		/// renaming a field changes the JSON format in both directions.
		/// </summary>
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			Phase3N ret = default;
			// A JSON null gives null for Phase3N? and the all-zero value for Phase3N.
			if (reader.TokenType == JsonToken.Null)
				return objectType == typeof(Phase3N?) ? null : (object)ret;
			// Properties missing from the JSON stay at zero, and unknown names are ignored as long
			// as their value is a single token.
			while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
			{
				var propertyName = (string)reader.Value;
				if (reader.Read())
				{
					switch (propertyName)
					{
						case nameof(Phase3N.L1):
							ret.L1 = serializer.Deserialize<float>(reader);
							break;
						case nameof(Phase3N.L2):
							ret.L2 = serializer.Deserialize<float>(reader);
							break;
						case nameof(Phase3N.L3):
							ret.L3 = serializer.Deserialize<float>(reader);
							break;
						case nameof(Phase3N.N):
							ret.N = serializer.Deserialize<float>(reader);
							break;
					}
				}
			}
			return ret;
		}
	}
}
