/*
 * Describes how features of one geometry kind are drawn in a reference layer: a name, a color, a
 * target geometry, and optional fill, point and stroke settings. When the target geometry is
 * Unspecified, reading TargetGeometry infers a kind from whichever optional settings are present.
 */
using DorneBex.DataSync.MetaData;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync
{
    public record ReferenceLayerFeatureStyle(
        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        string Name,
        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        string Color,
        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        ReferenceLayerFeatureStyle.Geometry TargetGeometry
    )
    {
        public double? FillOpacity { get; init; }
        public double? PointSize { get; init; }
        public StrokeStyle? StrokeStyle { get; init; }
        public double? StrokeWidth { get; init; }

        /// <summary>
        /// Seeded from the positional parameter, so the explicit property below replaces the
        /// generated one while an init can still overwrite the stored value.
        /// </summary>
        private Geometry _targetGeometry = TargetGeometry;
        /// <summary>
        /// Inference runs on every read and is never stored, so later init values for the optional
        /// settings change the result.
        /// </summary>
        public Geometry TargetGeometry { get => _targetGeometry == Geometry.Unspecified ? DetermineGeometryType() : _targetGeometry; init => _targetGeometry = value; }

        public enum Geometry
        {
            Unspecified = 0,
            Point = 1,
            Line = 2,
            Polygon = 3
        }

        /// <summary>
        /// The checks run in priority order. Fill opacity means Polygon even if stroke settings are
        /// also set. Otherwise stroke width or style means Line, and otherwise point size means
        /// Point. For example, FillOpacity 0.5 with StrokeWidth 2 gives Polygon, and no settings at
        /// all leave it Unspecified.
        /// </summary>
        private Geometry DetermineGeometryType()
        {
            if (this.FillOpacity != null)
            {
                return Geometry.Polygon;
            }
            else if (this.StrokeWidth != null || this.StrokeStyle != null)
            {
                return Geometry.Line;
            }
            else if (this.PointSize != null)
            {
                return Geometry.Point;
            }
            return Geometry.Unspecified;
        }
    }
}
