namespace DorneBex.DataSync.Template;

/// <summary>
/// The `VerticalDatumTransformationSurfaceModelName` provides the model name of the grid; 
/// refer to the list below for valid values.
/// Valid values for `VerticalDatumTransformationSurfaceModelName` are:
/// - EGM2008
/// - EGM96
/// - GEOID09
/// - GEOID12A
/// - GEOID12B
/// - GEOID12BTYPE1
/// - GEOID12BTYPE2
/// - GEOID18DEFORM
/// - GEOID18
/// - EGG14
/// - GEOIDHAWAII
/// - GEOIDPRUSVI
/// - GEOIDUSDEFORM
/// - GEOIDUSGG
/// - NAVD88_PR_VI_PRVD02_GEOID12B
/// - NAVD88_PR_VI_VIVD02_GEOID12B
/// - NAVD88_USGS_PrVi12_GEOID12B_h2o
/// - ITRF96_NAD83_SSCP_h2o
/// - PR_VI_2010_NAVD88_GEOID12B_V2
/// - PR_VI_NAVD88_WGS84_GEOID12B_TYPE1_V2
/// - PR_VI_NAVD88_WGS84_GEOID12B_TYPE2_V2
/// - RT90-RHB70
/// - RT90-NKG96
/// - RT90-SWEN17B
/// - SWEREF99-RH2000
/// - TW_ROC196597Datum
/// - TW_ROC196597ElevationAboveEllipsoid
/// - ERTRF97_TELA88_SWEN17B
/// - VN2000NAVD88
/// - WABEN
/// - WAPOW-SA-ST
/// </summary>
public enum VerticalDatum
{
    /// <summary>
    /// Orthometric heights as the receiver reports them, with a standard CRS.
    /// </summary>
    ReceiverOrthometric,  // Standard CRS
    /// <summary>
    /// Heights above the ellipsoid, with a standard CRS.
    /// </summary>
    Ellipsoidal,          // Standard CRS
    /// <summary>
    /// Needs a geoid model and a compound CRS. The model name is stored under the
    /// project_geoid_model_name setting.
    /// </summary>
    GeoidModel            // Compound CRS
}
