using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.Mvvm;

namespace DorneBex.DataSync.Model;

/// <summary>
/// Point uses mdiMap, matching the point style icon, while MultiPoint and any unlisted value get
/// mdiMapMarker.
/// </summary>
public static class TraitDataExtensions
{
    /// <summary>
    /// The default <see cref="AppIcon"/> for the geometry type.  Default is <see cref="AppIcon.mdiMapMarker"/>.
    /// When <see cref="GeoSpatialValueTypes.FullInherit"/> is set the default icon is
    /// <see cref="AppIcon.mdiShape"/>.
    /// </summary>
    /// <param name="valueType">The data's <see cref="GeoSpatialValueTypes"/></param>
    /// <returns>The <see cref="AppIcon"/> val.</returns>
    public static int GetDefaultGeometryIcon(this GeoSpatialValueTypes valueType) => valueType switch
    {
        GeoSpatialValueTypes.Point => (int)AppIcon.mdiMap,
        GeoSpatialValueTypes.MultiPoint => (int)AppIcon.mdiMapMarker,
        GeoSpatialValueTypes.Line => (int)AppIcon.mdiVectorLine,
        GeoSpatialValueTypes.Polygon => (int)AppIcon.mdiPolygon,
        GeoSpatialValueTypes.FullInherit => (int)AppIcon.mdiShape,
        GeoSpatialValueTypes.Internal => (int)AppIcon.mdiToggleSwitchOffOutline,
        _ => (int)AppIcon.mdiMapMarker
    };
}
