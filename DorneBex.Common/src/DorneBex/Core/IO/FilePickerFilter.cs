namespace DorneBex.Core.IO;

/// <summary>
/// Defines a filter for file types used in file picker dialogs.
/// </summary>
public record FilePickerFilter(string Name, IReadOnlyList<string> Extensions, IReadOnlyList<string> MimeTypes)
{
    /// <summary>
    /// Filters are lazy because several are built from others through the static properties;
    /// without Lazy, a static initializer could read a field that is not yet set.
    /// </summary>
    private static readonly Lazy<FilePickerFilter> ZipFilter = new(() => new FilePickerFilter("Zip File", ["zip"], ["application/zip", "application/octet-stream"]));

    private static readonly Lazy<FilePickerFilter> BinaryFilter =
        new(() => new FilePickerFilter("Binary File", ["bin"], ["application/octet-stream"]));

    private static readonly Lazy<FilePickerFilter>
        TextFilter = new(() => new FilePickerFilter("Text File", ["txt"], ["text/plain"]));

    /// <summary>
    /// Includes the Text MIME types because pickers often report CSV files as text/plain.
    /// </summary>
    private static readonly Lazy<FilePickerFilter>
        CsvFilter = new(() => new FilePickerFilter("Csv File", ["csv"], CombineMimeTypes(["text/comma-separated-values", "application/csv", "text/csv"], Text)));

    private static readonly Lazy<FilePickerFilter>
        ExcelFilter = new(() => new FilePickerFilter("Excel File", ["xlsx", "xls"], ["application/vnd.ms-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"]));

    private static readonly Lazy<FilePickerFilter>
        ImageFilter = new(() => new FilePickerFilter("Image Files", ["bmp", "tiff", "png", "jpg", "jpeg", "gif"],
            ["image/bmp", "image/tiff", "image/png", "image/jpeg", "image/gif", ]));

    /// <summary>
    /// Same display name as Image but a different set: adds "tif" and drops "gif".
    /// </summary>
    private static readonly Lazy<FilePickerFilter> GeoImageFilter = new(() => new FilePickerFilter("Image Files", ["tiff", "tif", "png", "jpg", "jpeg", "bmp"],
        ["image/tiff", "image/png", "image/jpeg", "image/bmp", ]));

    private static readonly Lazy<FilePickerFilter> JsonFilter =
        new(() => new FilePickerFilter("JSON File", ["json"], CombineMimeTypes(["application/json"], Text)));

    private static readonly Lazy<FilePickerFilter> GeoJsonFilter =
        new(() => new FilePickerFilter("GeoJSON File", ["geojson"], CombineMimeTypes(["application/geo+json", "application/vnd.geo+json", "application/json"], Text)));

    /// <summary>
    /// Holds only the KML and KMZ MIME types; the extensions are listed again here because they are
    /// not combined from those filters.
    /// </summary>
    private static readonly Lazy<FilePickerFilter> KeyholeMarkupFilter =
        new(() => new FilePickerFilter("Keyhole Markup File", ["kml", "kmz"], CombineMimeTypes(Kml, Kmz)));

    private static readonly Lazy<FilePickerFilter> KmzFilter =
        new(() => new FilePickerFilter("Keyhole Markup (KMZ) File", ["kmz"], CombineMimeTypes(["application/vnd.google-earth.kmz"], Zip, Binary)));

    private static readonly Lazy<FilePickerFilter> KmlFilter =
        new(() => new FilePickerFilter("Keyhole Markup (KML) File", ["kml"], CombineMimeTypes(["application/vnd.google-earth.kml+xml", "text/xml"])));

    private static readonly Lazy<FilePickerFilter> PdfFilter =
        new(() => new FilePickerFilter("Adobe Acrobat File", ["pdf"], CombineMimeTypes(["application/pdf"], Binary)));

    private static readonly Lazy<FilePickerFilter>
        ProjectFileFilter = new(() => new FilePickerFilter("Uinta Project File", ["db"], CombineMimeTypes(["application/vnd.sqlite3"], Binary)));

    /// <summary>
    /// Built from other filters, so it is first created on the first access to Record and reflects
    /// them at that point; duplicates are removed.
    /// </summary>
    private static readonly Lazy<FilePickerFilter>
        RecordFilter = new(() => new FilePickerFilter("Record File", CombineExtensions(KeyholeMarkup, Csv, Shp, ProjectFile, GeoPackage, Dxf, GeoJson), CombineMimeTypes(KeyholeMarkup, Csv, Shp, ProjectFile, GeoPackage, Dxf, GeoJson)));

    /// <summary>
    /// "zip" is accepted because shape files are often bundled in an archive.
    /// </summary>
    private static readonly Lazy<FilePickerFilter>
        ShpFilter = new(() => new FilePickerFilter("ESRI Shape File", ["shp", "zip"], CombineMimeTypes(["application/x-qgis"], Binary, Zip)));

    private static readonly Lazy<FilePickerFilter>
        AnyFileFilter = new(() => new FilePickerFilter("Any File", ["*"], ["*/*"]));

    private static readonly Lazy<FilePickerFilter>
        GeoPackageFilter = new(() => new FilePickerFilter("GeoPackage/SQLite", ["gpkg", "sqlite", "db3"], ["application/geopackage", "application/vnd.sqlite3"]));

    private static readonly Lazy<FilePickerFilter>
        IsgGeoidFilter = new(() => new FilePickerFilter("ISG Geoid File", ["isg"], ["application/octet-stream"]));

    private static readonly Lazy<FilePickerFilter>
        DxfFilter = new(() => new FilePickerFilter("Dxf File", ["dxf"], CombineMimeTypes(["image/vnd.dxf"], Text)));

    public static FilePickerFilter Binary => BinaryFilter.Value;

    public static FilePickerFilter Csv => CsvFilter.Value;

    public static FilePickerFilter Excel => ExcelFilter.Value;

    public static FilePickerFilter GeoJson => GeoJsonFilter.Value;

    public static FilePickerFilter GeoPackage => GeoPackageFilter.Value;

    /// <summary>
    /// Image files
    /// </summary>
    public static FilePickerFilter Image => ImageFilter.Value;

    public static FilePickerFilter GeoImage => GeoImageFilter.Value;

    public static FilePickerFilter IsgGeoid => IsgGeoidFilter.Value;

    public static FilePickerFilter Json => JsonFilter.Value;

    public static FilePickerFilter KeyholeMarkup => KeyholeMarkupFilter.Value;

    /// <summary>
    /// Keyhole Markup (KML)
    /// </summary>
    public static FilePickerFilter Kml => KmlFilter.Value;

    /// <summary>
    /// Keyhole Markup (Compressed KML aka KMZ)
    /// </summary>
    public static FilePickerFilter Kmz => KmzFilter.Value;

    public static FilePickerFilter Pdf => PdfFilter.Value;

    public static FilePickerFilter ProjectFile => ProjectFileFilter.Value;

    /// <summary>
    /// Data records (KML, KMZ, CSV, SHP, PROJECT, GPKG, DXF, GEOJSON)
    /// </summary>
    public static FilePickerFilter Record => RecordFilter.Value;

    /// <summary>
    /// Sensor and sign shape files (*.SHP, *.ZIP)
    /// </summary>
    public static FilePickerFilter Shp => ShpFilter.Value;

    public static FilePickerFilter Text => TextFilter.Value;

    public static FilePickerFilter Zip => ZipFilter.Value;

    public static FilePickerFilter Any => AnyFileFilter.Value;

    public static FilePickerFilter Dxf => DxfFilter.Value;

    /// <summary>
    /// Combines the specified <see cref="FilePickerFilter"/> instances into a single array of distinct file extensions.
    /// </summary>
    /// <param name="filters">An array of <see cref="FilePickerFilter"/> instances to combine.</param>
    /// <returns>An array of distinct file extensions without leading dots.</returns>
    public static string[] CombineExtensions(params FilePickerFilter[] filters)
    {
        // Lowercased and dot-trimmed so that "KML" and ".kml" collapse to one entry.
        return filters.SelectMany(f => f.Extensions.Select(e => e.Trim('.').ToLowerInvariant()))
                      .Distinct()
                      .ToArray();
    }

    /// <summary>
    /// Combines the specified file filters into a single array of unique MIME types.
    /// </summary>
    /// <param name="filters">The array of <see cref="FilePickerFilter"/> instances to combine.</param>
    /// <returns>An array of unique, lowercase MIME types from all provided filters.</returns>
    public static string[] CombineMimeTypes(params FilePickerFilter[] filters)
    {
        return filters.SelectMany(f => f.MimeTypes.Select(m => m.ToLowerInvariant()))
                      .Distinct()
                      .ToArray();
    }

    /// <summary>
    /// True when any filter matches; an empty filter list gives false.
    /// </summary>
    public static bool MatchesAnyExtension(string path, params FilePickerFilter[] filters)
    {
        return filters.Any(f => f.MatchesExtension(path));
    }

    public static bool MatchesAnyType(string mime, params FilePickerFilter[] filters)
    {
        return filters.Any(f => f.MatchesType(mime));
    }

    /// <summary>
    /// Union removes duplicates across both inputs while keeping the order of first appearance.
    /// </summary>
    public static string[] CombineMimeTypes(string[] mimeTypes, params FilePickerFilter[] filters)
    {
        return mimeTypes.Select(m => m.ToLowerInvariant())
                        .Union(CombineMimeTypes(filters))
                        .ToArray();
    }

    /// <summary>
    /// Determines whether the specified URI has an extension that matches any of this instance's defined extensions.
    /// </summary>
    /// <param name="uri">The URI to evaluate for a matching extension.</param>
    /// <returns>True if the URI's extension matches one of this instance's extensions; otherwise, false.</returns>
    public bool MatchesExtension(Uri uri)
    {
        // Only the local path is checked; a query string or fragment does not affect the match.
        return !string.IsNullOrEmpty(uri.LocalPath) && MatchesExtension(uri.LocalPath);
    }

    /// <summary>
    /// Determines whether the specified file path has an extension that matches one of the extensions defined in this filter.
    /// </summary>
    /// <param name="path">The file path or file name to evaluate for a matching extension.</param>
    /// <returns><c>true</c> if the specified path has an extension that matches one of the filter's extensions; otherwise, <c>false</c>.</returns>
    public bool MatchesExtension(string path)
    {
        // A path with no extension never matches, not even the "*" filter. Extensions is
        // null-checked because a record can be built with null lists.
        return Path.HasExtension(path)
               && Extensions?.Any(e => e == "*"
                                       || string.Equals(
                                           Path.GetExtension(path)?.Trim('.'),
                                           e.Trim('.'),
                                           StringComparison.OrdinalIgnoreCase)) == true;
    }

    /// <summary>
    /// Determines whether the specified MIME type matches any of the MIME types defined in this instance.
    /// </summary>
    /// <param name="type">The MIME type to compare against this instance's defined MIME types.</param>
    /// <returns>True if the specified MIME type matches any of the defined MIME types; otherwise, false.</returns>
    public bool MatchesType(string type)
    {
        // The comparison is exact apart from case; parameters such as "; charset=utf-8" stop a
        // match.
        return MimeTypes?.Any(m => string.Equals(type, m, StringComparison.OrdinalIgnoreCase)) == true;
    }
}
