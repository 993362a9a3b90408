/*
 * Pairs an identity string with an integer connector number as one value, with equality, hashing
 * and ==/!= over both fields so it can serve as a dictionary or set key, and a
 * "{Identity}/{ConnectorId}" text form. ConnectorIdentityConverter writes it to Json.NET as an
 * object with Identity and ConnectorId properties and reads it back, for both the plain and the
 * nullable type.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
	public struct ConnectorIdentity : IEquatable<ConnectorIdentity>
	{
		public string Identity;
		public int ConnectorId;

		public ConnectorIdentity(string identity, int connectorProtocolId)
		{
			Identity = identity;
			ConnectorId = connectorProtocolId;
		}

		public bool Equals(ConnectorIdentity other)
		{
			// Identity uses string ==, which is ordinal and case-sensitive, so "A"/1 and "a"/1
			// differ; two null identities count as equal.
			return Identity == other.Identity && ConnectorId == other.ConnectorId;
		}

		public override bool Equals(object obj)
		{
			if (obj is ConnectorIdentity other)
			{
				return Equals(other);
			}
			else
			{
				return false;
			}
		}

		public override int GetHashCode()
		{
			// Hashes the same two fields that Equals compares, so equal values hash alike.
			return HashCode.Combine(Identity, ConnectorId);
		}

		public static bool operator ==(ConnectorIdentity left, ConnectorIdentity right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(ConnectorIdentity left, ConnectorIdentity right)
		{
			return !left.Equals(right);
		}

		public override string ToString()
		{
			return $"{Identity}/{ConnectorId}";
		}
	}

	public class ConnectorIdentityConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(ConnectorIdentity) ||
				objectType == typeof(ConnectorIdentity?);
		}
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var login = (ConnectorIdentity)value;
			writer.WriteStartObject();
			writer.WritePropertyName(nameof(login.Identity));
			serializer.Serialize(writer, login.Identity);
			writer.WritePropertyName(nameof(login.ConnectorId));
			serializer.Serialize(writer, login.ConnectorId);
			writer.WriteEndObject();
		}
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				// A JSON null yields null for ConnectorIdentity? and otherwise the default value,
				// whose Identity is null and ConnectorId is 0.
				return objectType == typeof(ConnectorIdentity?) ? null : (object)default(ConnectorIdentity);
			}
			ConnectorIdentity ret = default;
			// Reads name/value pairs until a token that is not a property name, normally the
			// closing brace; a property absent from the JSON keeps its default.
			while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
			{
				var propertyName = (string)reader.Value;
				if (reader.Read())
				{
					switch (propertyName)
					{
						case nameof(ConnectorIdentity.Identity):
							ret.Identity = serializer.Deserialize<string>(reader);
							break;
						case nameof(ConnectorIdentity.ConnectorId):
							ret.ConnectorId = serializer.Deserialize<int>(reader);
							break;
					}
				}
			}
			return ret;
		}
	}
}
