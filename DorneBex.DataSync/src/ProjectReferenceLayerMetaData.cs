/*
 * Describes one reference-layer file attached to a project. Five positional values are set at
 * construction. The other details are optional init-only properties that stay null unless an
 * initializer sets them. The hand-written Deconstruct returns only the five positional values, so
 * tuple-style deconstruction never exposes the optional display and source details.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync
{
    /// <summary>
    /// Each attribute targets the generated property, so the naming-style rule is silenced on the
    /// property that is serialized rather than on the constructor parameter.
    /// </summary>
    public record ProjectReferenceLayerMetaData(

        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        string BlobKey,

        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        string FileName,

        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        long FileSizeInBytes,

        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        string Hash,

        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        bool Required
    )
    {
        public GeographicExtent? Extent { get; init; }
        public ImageLayerMetaData? ImageMetaData { get; init; }
        public ReferenceLayerFeatureStyle[]? StyleMetaData { get; init; }
        public double? Opacity { get; init; }
        public int? ZIndex { get; init; }
        public DateTime? UploadedAt { get; init; }
        public bool? IsVectorTile { get; init; }

        public void Deconstruct(out string BlobKey, out string FileName, out long FileSizeInBytes, out string Hash, out bool Required)
        {
            BlobKey = this.BlobKey;
            FileName = this.FileName;
            FileSizeInBytes = this.FileSizeInBytes;
            Hash = this.Hash;
            Required = this.Required;
        }
    }
}
