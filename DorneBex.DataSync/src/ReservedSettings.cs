/*
 * Keys the library reserves for Setting entries. A Setting built with one of these keys passes it
 * to SettingEntity.CreateId, together with the secondary key, type and owner id, to form its id.
 */
namespace DorneBex.DataSync;

/// <summary>
/// Keys of settings reserved by the library
/// </summary>
public static class ReservedSettings
{
    /// <summary>
    /// Setting keeps the key string as given, so changing a value here stops matching entries saved
    /// under the old text.
    /// </summary>
    public const string TemplateInfo = "template_info";
    public const string QuickFilter = "filters";
    public const string SeedData = "seed";
    public const string ReportTemplate = "report_template";
    public const string DatabaseVersion = "db_ver";
    public const string MinDistanceMeters = "capture_meters";
    public const string MinSecondsPerCapture = "capture_seconds";
    public const string CaptureMethod = "capture_method";
    public const string TemporaryGeometry = "geo_tmp";
    public const string ProjectId = "project_id";
    public const string ProjectSrid = "project_srid";
    public const string SelectedReferenceLayers = "ref_layers";
    public const string SelectedOnlineLayer = "online_layer";
    public const string ProjectVerticalDatum = "project_vertical_datum";
    public const string ProjectGeoidModelName = "project_geoid_model_name";
}
