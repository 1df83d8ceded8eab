/*
 * Extension methods turn JSON text into objects and objects back into JSON with System.Text.Json,
 * using shared defaults (case-insensitive names, indented output, enums as names) unless the
 * caller passes options. Logging stays off until Initialize supplies a logger.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace DorneBex.Licensing.Utils;

public static class JsonSerializerExtensions
{
	private static JsonSerializerOptions defaultSerializerSettings { get; } = new () {
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.Never,
		WriteIndented = true,
		Converters = {
			new JsonStringEnumConverter()
		}
	};

	private static ILogger? _logger { get; set; } = null;
	
	public static void Initialize (ILogger logger)
	{
		_logger = logger.ThrowIfNull(nameof(logger));
	}

	#region Deserialize
	public static T? Deserialize<T> (this string json)
		=> json.Deserialize<T>(defaultSerializerSettings);

	/// <summary>
	/// Asking for string returns the input untouched. Malformed JSON gives default, which is null
	/// for reference types, while any other exception is logged and rethrown.
	/// </summary>
	public static T? Deserialize<T> (this string json, JsonSerializerOptions settings)
	{
		// special case: json is already our string
		if (typeof(T) == typeof(string))
			return (T)(object)json;

		try
		{
			return JsonSerializer.Deserialize<T>(json, settings);
		}
		catch (JsonException jex)
		{
			_logger?.LogWarning(jex, "Invalid text supplied: {0}", json);
			return default(T);
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to deserialize");
			throw;
		}
	}
	#endregion
	#region Serialize
	/// <summary>
	/// A null value yields null here, but an empty string from the overload that takes options.
	/// </summary>
	public static string? Serialize<T> (this T value)
		where T : class
		=> value?.Serialize(defaultSerializerSettings);

	public static string Serialize<T> (this T value, JsonSerializerOptions settings)
		where T : class
	{
		if (value is null)
			return string.Empty;
		else
			return JsonSerializer.Serialize(value, settings);
	}
	#endregion
}
