// Replacement for IxMilia.Dxf (not served): loads an ASCII DXF file (layers, blocks, entities).
using IxMilia.Dxf.Entities;

namespace IxMilia.Dxf;

public class DxfFile
{
    public IList<DxfLayer> Layers { get; } = new List<DxfLayer>();

    public IList<DxfBlock> Blocks { get; } = new List<DxfBlock>();

    public IList<DxfEntity> Entities { get; } = new List<DxfEntity>();

    public static DxfFile Load(string path)
    {
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    /// <summary>
    /// Binary DXF makes DxfReader throw here, whereas IxMilia.Dxf reads it.
    /// </summary>
    public static DxfFile Load(Stream stream)
    {
        var pairs = DxfReader.ReadPairs(stream);
        var file = new DxfFile();
        new DxfReader(pairs).Fill(file);
        return file;
    }
}

public class DxfReadException : Exception
{
    public DxfReadException(string message) : base(message)
    {
    }
}
