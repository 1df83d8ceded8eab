/*
 * Holds one geospatial value as GeoJSON text, optional metadata JSON and optional X/Y bounds,
 * serialized with Newtonsoft.Json. The object and metadata overloads turn their arguments into
 * strings and funnel into the JsonConstructor, which replaces missing GeoJSON with "{}". A cache
 * tagged by any object can be attached, is left out of JSON, and compares by its tag.
 */
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.MetaData;
using Newtonsoft.Json;
using System;

namespace DorneBex.DataSync.Model.TraitData;

public record GeospatialValue
{
    public const string GeoJsonProperty = "geoJson";
    public const string MaxXProperty = "maxX";
    public const string MaxYProperty = "maxY";
    public const string MinXProperty = "minX";
    public const string MinYProperty = "minY";

    /// <summary>
    /// Null metadata stays null rather than being serialized to the text "null".
    /// </summary>
    public GeospatialValue(object geoJson, object? metaData, double? minX, double? minY, double? maxX, double? maxY)
        : this(MetaDataBase.Serialize(geoJson),
               metaData == null ? null : JsonConvert.SerializeObject(metaData),
              minX, minY, maxX, maxY)
    { }

    public GeospatialValue(string? geoJson, object? metaData, double? minX, double? minY, double? maxX, double? maxY)
        : this(geoJson, metaData == null ? null : JsonConvert.SerializeObject(metaData), minX, minY, maxX, maxY)
    { }

    [JsonConstructor]
    public GeospatialValue(string? geoJson, string? metaDataJson, double? minX, double? minY, double? maxX, double? maxY)
    {
        // A null or empty input becomes "{}", so GeoJson is non-empty after construction.
        GeoJson = string.IsNullOrEmpty(geoJson) ? "{}" : geoJson;
        MetaDataJson = metaDataJson;
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }

    [JsonIgnore]
    public BoundingBox? BoundingBox
    {
        get
        {
            // Each missing bound borrows its opposite, so a single point still yields a box: MinY
            // null and MaxY 5 give minLat = maxLat = 5.
            var minLat = MinY ?? MaxY;
            var minLon = MinX ?? MaxX;
            var maxLat = MaxY ?? MinY;
            var maxLon = MaxX ?? MinX;

            // Null only when both X bounds or both Y bounds are missing.
            return minLat is null || minLon is null || maxLat is null || maxLon is null
                ? null
                : new BoundingBox(minLat.Value, minLon.Value, maxLat.Value, maxLon.Value);
        }
    }

    [JsonProperty("geoJson")]
    [JsonConverter(typeof(JsonStringConverter))]
    public string GeoJson { get; init; }

    [JsonProperty("maxX")]
    public double? MaxX { get; init; }

    [JsonProperty("maxY")]
    public double? MaxY { get; init; }

    [JsonProperty("metaData", NullValueHandling = NullValueHandling.Ignore)]
    [JsonConverter(typeof(JsonStringConverter))]
    public string? MetaDataJson { get; init; }

    [JsonProperty("minX")]
    public double? MinX { get; init; }

    [JsonProperty("minY")]
    public double? MinY { get; init; }

    /// <summary>
    /// No constructor sets this; it is filled only through the init accessor or by deserialization.
    /// </summary>
    [JsonProperty("wkb", NullValueHandling = NullValueHandling.Ignore)]
    public byte[]? Wkb { get; init; }

    /// <summary>
    /// As a record property, Cache takes part in the record's generated equality, so two values
    /// that differ only in their cache compare unequal.
    /// </summary>
    [JsonIgnore]
    public GeospatialValueCache? Cache { get; set; }

    public class GeospatialValueCache(object tag) :
        IEquatable<GeospatialValueCache>
    {
        public object Tag { get; } = tag;

        /// <summary>
        /// Two caches match when their tags are equal by object.Equals, even if they are different
        /// instances.
        /// </summary>
        public bool Equals(GeospatialValueCache? other) =>
            other is not null && Equals(Tag, other.Tag);

        public override bool Equals(object? obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact type check keeps a derived cache from equaling a base one.
            return obj.GetType() == GetType() && Equals((GeospatialValueCache)obj);
        }

        public override int GetHashCode() =>
            Tag.GetHashCode();

        /// <summary>
        /// The static object.Equals handles null on either side before calling the override.
        /// </summary>
        public static bool operator ==(GeospatialValueCache? left, GeospatialValueCache? right) =>
            Equals(left, right);

        public static bool operator !=(GeospatialValueCache? left, GeospatialValueCache? right) =>
            !Equals(left, right);
    }
}
