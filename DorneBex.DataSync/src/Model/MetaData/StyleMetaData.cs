using DorneBex.DataSync.MetaData;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.MetaData;

/// <summary>
/// Contains <see cref="MetaDataBase"/> for geo-spatial styling. Used for template information to draw the shape on a map.
/// </summary>
/// <param name="Icon">Gets or sets the icon<br />Options via Martial Design. This set contains many options;
/// we're using the ‘fill’ options. <see href="https://material.io/resources/icons/?search=location" /></param>
/// <param name="Color">Gets or sets the color.<br />Options via Material Design. This set contains many options;
/// we're using the ‘200’ variant. <see href="https://m2.material.io/design/color/the-color-system.html">Color system - Material Design</see></param>
public record StyleMetaData(int Icon, string Color)
{
    /// <summary>
    /// Special styling that is not used.
    /// </summary>
    public static readonly StyleMetaData Empty = new(0, string.Empty);

    /// <summary>
    /// Serializes the style meta data.
    /// </summary>
    /// <returns>The serialized style.</returns>
    public string Serialize()
    {
        return MetaDataBase.Serialize(this);
    }

    /// <summary>
    /// Gets or sets a value indicating whether [dashed line].
    /// </summary>
    /// <value>
    ///   The serialized value for <see cref="StrokeStyle"/>.
    /// </value>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? LineStyle { get; init; }

    /// <summary>
    /// Gets or sets the opacity.
    /// </summary>
    /// <value>
    /// The opacity.
    /// </value>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? Opacity { get; init; }

    /// <summary>
    /// Gets or sets the scale.
    /// </summary>
    /// <value>
    /// The scale.
    /// </value>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? Scale { get; init; }

    /// <summary>
    /// Gets or sets the stroke.
    /// </summary>
    /// <value>
    /// The stroke.
    /// </value>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? Stroke { get; init; }

    /// <summary>
    /// Gets or sets the stroke thickness.
    /// </summary>
    /// <value>
    /// The width of the stroke.
    /// </value>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? StrokeThickness { get; init; }

    /// <summary>
    /// Gets or sets the <see cref="LineStyle"/>.
    /// </summary>
    /// <value>
    /// The line style.
    /// </value>
    [JsonIgnore]
    public StrokeStyle StrokeStyle => (StrokeStyle)LineStyle.GetValueOrDefault();

    /// <summary>
    /// Gets the <see cref="MetaData.StyleProperties"/> editable based on the set of traits.
    /// </summary>
    /// <param name="traits">The set of <see cref="Trait"/>s</param>
    /// <returns>The editable <see cref="MetaData.StyleProperties"/></returns>
    public static StyleProperties GetEditableStyleProperties(IEnumerable<Trait> traits)
    {
        // Colour and icon are always editable, even when no geospatial trait is present.
        var allStyleProperties = StyleProperties.Color | StyleProperties.Icon;

        foreach (Trait trait in traits)
        {
            // Non-geospatial traits add nothing; flags from several geospatial traits are
            // combined, so mixed shapes get the union.
            if (trait.DataType == DataType.GeoSpatial)
            {
                switch (trait.ValueType)
                {
                    // Value type 1 only gains scale.
                    case 1:
                        allStyleProperties |= StyleProperties.Scale;
                        break;
                    // Value type 2 gains stroke width and line style but no opacity.
                    case 2:
                        allStyleProperties |= StyleProperties.StrokeThickness | StyleProperties.LineStyle;
                        break;
                    // Value types 3, 4 and 100 share the fullest set; any other value type adds
                    // nothing beyond colour and icon.
                    case 3:
                    case 4:
                    case 100:
                        allStyleProperties |= StyleProperties.Opacity | StyleProperties.StrokeThickness | StyleProperties.LineStyle;
                        break;
                }
            }
        }

        return allStyleProperties;
    }
}
