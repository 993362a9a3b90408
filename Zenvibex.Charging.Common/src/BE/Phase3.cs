/*
 * Carries one float per phase line (L1, L2, L3) and does element-wise arithmetic on them, plus
 * reductions to a single value (Min, Max, Sum), an indexer and reordering with Permuted. The
 * constructors taking Phase3N or Phase3Total copy only their L1 to L3. Phase3Converter writes a
 * JSON object with L1, L2 and L3 and reads it back, with any missing property staying 0.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
	public struct Phase3
	{
		/// <summary>
		/// Never assigned, so it holds the default (0, 0, 0).
		/// </summary>
		public static readonly Phase3 Zero;
		public float L1;
		public float L2;
		public float L3;

		public Phase3(float l1, float l2, float l3)
		{
			L1 = l1;
			L2 = l2;
			L3 = l3;
		}

		public Phase3(Phase3N p3N)
		{
			L1 = p3N.L1;
			L2 = p3N.L2;
			L3 = p3N.L3;
		}

		public Phase3(Phase3Total p3T)
		{
			L1 = p3T.L1;
			L2 = p3T.L2;
			L3 = p3T.L3;
		}

		/// <summary>
		///	Enables index syntax: p3[phase] where phase in {0,1,2}
		/// </summary>
		public float this[int i]
		{
			// Any index other than 1 or 2, including negatives and 3, reads L1 instead of
			// throwing.
			get
			{
				switch (i)
				{
					case 1: return L2;
					case 2: return L3;
					default: return L1;
				}
			}
			// As in the getter, any index other than 1 or 2 writes L1.
			set
			{
				switch (i)
				{
					case 1: L2 = value; break;
					case 2: L3 = value; break;
					default: L1 = value; break;
				}
			}
		}

		public static Phase3 operator +(Phase3 a)
		{
			return a;
		}

		public static Phase3 operator -(Phase3 a)
		{
			return new Phase3(-a.L1, -a.L2, -a.L3);
		}

		public static Phase3 operator +(Phase3 a, Phase3 b)
		{
			return new Phase3(a.L1 + b.L1, a.L2 + b.L2, a.L3 + b.L3);
		}

		public static Phase3 operator -(Phase3 a, Phase3 b)
		{
			return new Phase3(a.L1 - b.L1, a.L2 - b.L2, a.L3 - b.L3);
		}

		/// <summary>
		/// Multiplies per phase rather than forming a dot product: (1,2,3) * (4,5,6) = (4,10,18).
		/// </summary>
		public static Phase3 operator *(Phase3 a, Phase3 b)
		{
			return new Phase3(a.L1 * b.L1, a.L2 * b.L2, a.L3 * b.L3);
		}

		public static Phase3 operator *(float a, Phase3 b)
		{
			return b * a;
		}

		public static Phase3 operator *(Phase3 a, float b)
		{
			return new Phase3(a.L1 * b, a.L2 * b, a.L3 * b);
		}

		/// <summary>
		/// Float division per phase does not throw: a zero divisor phase gives infinity, or NaN
		/// when the dividend is also 0.
		/// </summary>
		public static Phase3 operator /(Phase3 a, Phase3 b)
		{
			return new Phase3(a.L1 / b.L1, a.L2 / b.L2, a.L3 / b.L3);
		}

		public static Phase3 operator /(Phase3 a, float b)
		{
			return new Phase3(a.L1 / b, a.L2 / b, a.L3 / b);
		}

		/// <summary>
		/// Picks the smaller value per phase and returns a Phase3; the parameterless Min reduces
		/// one Phase3 to a single float.
		/// </summary>
		public static Phase3 Min(Phase3 a, Phase3 b)
		{
			return new Phase3(System.Math.Min(a.L1, b.L1), System.Math.Min(a.L2, b.L2), System.Math.Min(a.L3, b.L3));
		}

		public static Phase3 Max(Phase3 a, Phase3 b)
		{
			return new Phase3(System.Math.Max(a.L1, b.L1), System.Math.Max(a.L2, b.L2), System.Math.Max(a.L3, b.L3));
		}

		public float Min()
		{
			return System.Math.Min(System.Math.Min(L1, L2), L3);
		}

		public float Max()
		{
			return System.Math.Max(System.Math.Max(L1, L2), L3);
		}

		public Phase3 Abs()
		{
			return new Phase3(System.Math.Abs(L1),
				System.Math.Abs(L2), System.Math.Abs(L3));
		}

		public float Sum()
		{
			return L1 + L2 + L3;
		}

		/// <summary>
		/// Moves L1 to slot i0, L2 to slot i1 and L3 to slot i2, reading from the unchanged
		/// original fields. (10,20,30).Permuted(2,0,1) gives (20,30,10). With repeated indices the
		/// later write wins and any unwritten slot keeps its old value: Permuted(0,0,2) gives
		/// (20,20,30).
		/// </summary>
		public Phase3 Permuted(int i0, int i1, int i2)
		{
			Phase3 ret = this; ret[i0] = L1; ret[i1] = L2; ret[i2] = L3; return ret;
		}

		public override string ToString()
		{
			return $"({L1}, {L2}, {L3})";
		}
	}

	public class Phase3Converter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(Phase3) ||
				objectType == typeof(Phase3?);
		}
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var val = (Phase3)value;
			writer.WriteStartObject();
			writer.WritePropertyName(nameof(val.L1));
			serializer.Serialize(writer, val.L1);
			writer.WritePropertyName(nameof(val.L2));
			serializer.Serialize(writer, val.L2);
			writer.WritePropertyName(nameof(val.L3));
			serializer.Serialize(writer, val.L3);
			writer.WriteEndObject();
		}
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// A JSON null returns null for Phase3? and all zeros for Phase3.
			Phase3 ret = default;
			if (reader.TokenType == JsonToken.Null)
				return objectType == typeof(Phase3?) ? null : (object)ret;
			while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
			{
				var propertyName = (string)reader.Value;
				if (reader.Read())
				{
					switch (propertyName)
					{
						case nameof(Phase3.L1):
							ret.L1 = serializer.Deserialize<float>(reader);
							break;
						case nameof(Phase3.L2):
							ret.L2 = serializer.Deserialize<float>(reader);
							break;
						case nameof(Phase3.L3):
							ret.L3 = serializer.Deserialize<float>(reader);
							break;
					}
				}
			}
			return ret;
		}
	}
}
