// Replacement for IxMilia.Dxf (not served): a layer table entry and a block definition.
using IxMilia.Dxf.Entities;

namespace IxMilia.Dxf;

public class DxfLayer
{
    public DxfLayer(string name)
    {
        Name = name;
    }

    public string Name { get; set; }

    public DxfColor Color { get; set; } = DxfColor.FromIndex(7);

    /// <summary>
    /// A negative colour number in the file marks the layer as off.
    /// </summary>
    public bool IsLayerOn { get; set; } = true;
}

public class DxfBlock
{
    public string Name { get; set; } = string.Empty;

    public string Layer { get; set; } = "0";

    public DxfPoint BasePoint { get; set; }

    public IList<DxfEntity> Entities { get; } = new List<DxfEntity>();
}
