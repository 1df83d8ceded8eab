namespace DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile.Dbase;

/// <summary>
/// The attribute (.dbf) header of a shapefile: its columns and record count.
/// </summary>
public class DbaseFileHeader
{
    public DbaseFileHeader(DbaseFieldDescriptor[] fields, int numRecords)
    {
        Fields = fields;
        NumRecords = numRecords;
    }

    public DbaseFieldDescriptor[] Fields { get; }

    public int NumFields => Fields.Length;

    public int NumRecords { get; }
}

/// <summary>
/// One attribute column: its name and the CLR type its values read as.
/// </summary>
public class DbaseFieldDescriptor
{
    public DbaseFieldDescriptor(string name, Type type)
    {
        Name = name;
        Type = type;
    }

    public string Name { get; }

    public Type Type { get; }
}
