using DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile.Dbase;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using EsriShapefile = NetTopologySuite.IO.Esri.Shapefile;

namespace DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile;

/// <summary>
/// Opens shapefiles for reading; the .shp/.dbf reading itself is handed on to NetTopologySuite.IO.Esri.Shapefile.
/// </summary>
public static class Shapefile
{
    /// <summary>
    /// Opens the .shp and .dbf pair named by <paramref name="filename"/> (with or without the .shp extension).
    /// </summary>
    public static ShapefileDataReader CreateDataReader(string filename, GeometryFactory geometryFactory)
    {
        if (!filename.EndsWith(".shp", StringComparison.OrdinalIgnoreCase))
        {
            filename += ".shp";
        }

        return new ShapefileDataReader(EsriShapefile.OpenRead(filename, new ShapefileReaderOptions { Factory = geometryFactory }));
    }
}

/// <summary>
/// The main file header of a shapefile: the kind of shape every record holds.
/// </summary>
public class ShapefileHeader
{
    public ShapefileHeader(ShapeGeometryType shapeType)
    {
        ShapeType = shapeType;
    }

    public ShapeGeometryType ShapeType { get; }
}

/// <summary>
/// Forward-only reader over a shapefile's records. Ordinal 0 is the geometry; the attribute columns
/// follow from ordinal 1 in the order of <see cref="DbaseHeader"/>.
/// </summary>
public sealed class ShapefileDataReader : IDisposable
{
    private readonly ShapefileReader _reader;

    internal ShapefileDataReader(ShapefileReader reader)
    {
        _reader = reader;
        ShapeHeader = new ShapefileHeader((ShapeGeometryType)(int)reader.ShapeType);
        DbaseHeader = new DbaseFileHeader(reader.Fields.Select(f => new DbaseFieldDescriptor(f.Name, GetClrType(f))).ToArray(), reader.RecordCount);
    }

    public ShapefileHeader ShapeHeader { get; }

    public DbaseFileHeader DbaseHeader { get; }

    public int RecordCount => _reader.RecordCount;

    /// <summary>
    /// The geometry of the current record. A record of one part is given as that part (a Polygon
    /// rather than a MultiPolygon of one), as shapefile readers have always given it.
    /// </summary>
    public Geometry Geometry
    {
        get
        {
            var geometry = _reader.Geometry;
            return geometry is GeometryCollection { NumGeometries: 1 } and (MultiPolygon or MultiLineString)
                ? geometry.GetGeometryN(0)
                : geometry;
        }
    }

    /// <summary>
    /// Moves to the next record that is not marked deleted.
    /// </summary>
    public bool Read()
    {
        while (_reader.Read(out var deleted))
        {
            if (!deleted)
            {
                return true;
            }
        }

        return false;
    }

    public Type GetFieldType(int ordinal) => ordinal == 0 ? typeof(Geometry) : DbaseHeader.Fields[ordinal - 1].Type;

    public object? GetValue(int ordinal) => ordinal == 0 ? Geometry : _reader.Fields[ordinal - 1].Value;

    public bool IsDBNull(int ordinal) => GetValue(ordinal) is null or DBNull;

    public string GetString(int ordinal) => Convert.ToString(GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);

    public long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));

    public double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal));

    public bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal));

    public DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal));

    public void Dispose() => _reader.Dispose();

    private static Type GetClrType(DbfField field) => field switch
    {
        DbfCharacterField => typeof(string),
        DbfDateField => typeof(DateTime),
        DbfLogicalField => typeof(bool),
        DbfNumericInt32Field => typeof(int),
        DbfNumericInt64Field => typeof(long),
        DbfNumericDecimalField => typeof(decimal),
        _ => typeof(double)
    };
}
