/*
 * Reads and writes MirusPlatform values as JSON strings for Newtonsoft.Json. A null token reads as
 * null, a string token builds a new platform from its text, and writing emits the value's ToString
 * text. Any other token, or any other object type, raises JsonSerializationException with a
 * formatted resource message.
 */
using ELBELIA.Alta.Properties;
using Newtonsoft.Json;
using System;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// A JSON converter to read <see cref="MirusPlatform"/> values.
/// </summary>
public class MirusPlatformConverter : JsonConverter
{
	private MirusPlatform _platform;

	public MirusPlatformConverter()
	{
		_platform = MirusPlatform.MirusNoteTaking;
		_platform = MirusPlatform.MirusStandard;
	}

	/// <inheritdoc/>
	public override bool CanConvert(Type objectType)
	{
		return objectType == typeof(MirusPlatform);
	}

	/// <inheritdoc/>
	public override object ReadJson(JsonReader reader, Type objectType, object? existingValue,
		JsonSerializer serializer)
	{
		if (reader.TokenType == JsonToken.Null)
		{
			return null!;
		}

		// Numbers, booleans, objects and arrays are rejected here, and the message includes the
		// token type and raw value.
		if (reader.TokenType != JsonToken.String)
		{
			var errorMessage = string.Format(Resource.MirusPlatformConverter_ReadJson_Unexpected_token_or_value_when_parsing_version__Token___0___Value___1_,
				reader.TokenType, reader.Value);
			throw new JsonSerializationException(errorMessage);
		}

		try
		{
			// A failure in the platform constructor is wrapped, so callers see a
			// JsonSerializationException with the original error as its inner exception.
			return new MirusPlatform((string)reader.Value!);
		}
		catch (Exception e)
		{
			var errorMessage = string.Format(Resource.MirusPlatformConverter_ReadJson_Error_parsing__0__string___1_, nameof(MirusPlatform), reader.Value);
			throw new JsonSerializationException(errorMessage, e);
		}
	}

	/// <inheritdoc/>
	public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
	{
		if (value is null)
		{
			writer.WriteNull();
			return;
		}

		if (value is not MirusPlatform)
		{
			throw new JsonSerializationException(string.Format(Resource.MirusPlatformConverter_WriteJson_Expected__0__object_value, nameof(MirusPlatform)));
		}

		writer.WriteValue(value.ToString());
	}
}
