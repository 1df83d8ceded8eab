using DorneBex.DataSync.Model.MetaData;

namespace DorneBex.DataSync.IO.Import.Dxf;

/// <summary>
/// Reserved metadata names used by the DXF source to disambiguate semantics
/// of imported feature traits. These keys are consumed by the DXF export path
/// and must remain stable.
/// </summary>
public static class DxfRoundtripKeys
{
    /// <summary>
    /// Reserved feature-trait name carrying the DXF layer value. Emitted by
    /// the DXF importer when a BACK_LAYER-mapped geometry is also layer-tagged;
    /// consumed by the DXF exporter to reproduce the original LAYER attribute
    /// directly rather than relying on value-match against a layer-named style.
    /// </summary>
    public const string LayerTraitReservedName = "dxf_layer";
}
