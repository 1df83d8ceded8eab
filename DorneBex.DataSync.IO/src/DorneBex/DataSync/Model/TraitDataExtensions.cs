using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.Mvvm;

namespace DorneBex.DataSync.Model;

/// <summary>
/// Point uses Map, matching the point style icon, while any unlisted value gets Placemark.
/// </summary>
public static class TraitDataExtensions
{
    /// <summary>
    /// The default <see cref="AppIcon"/> for the geometry type.  Default is <see cref="AppIcon.Placemark"/>.
    /// When <see cref="GeoSpatialValueTypes.MultiGeometry"/> is set the default icon is
    /// <see cref="AppIcon.TemplateShape"/>.
    /// </summary>
    /// <param name="valueType">The data's <see cref="GeoSpatialValueTypes"/></param>
    /// <returns>The <see cref="AppIcon"/> val.</returns>
    public static int GetDefaultGeometryIcon(this GeoSpatialValueTypes valueType) => valueType switch
    {
        GeoSpatialValueTypes.Point => (int)AppIcon.Map,
        GeoSpatialValueTypes.Line => (int)AppIcon.Line,
        GeoSpatialValueTypes.Polygon => (int)AppIcon.Polygon,
        GeoSpatialValueTypes.MultiGeometry => (int)AppIcon.TemplateShape,
        _ => (int)AppIcon.Placemark
    };
}
