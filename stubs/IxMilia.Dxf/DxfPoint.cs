// Replacement for IxMilia.Dxf (not served): a point and a vector in drawing units.
namespace IxMilia.Dxf;

public readonly record struct DxfPoint(double X, double Y, double Z)
{
    public static DxfPoint Origin => new(0, 0, 0);
}

public readonly record struct DxfVector(double X, double Y, double Z)
{
    public static DxfVector XAxis => new(1, 0, 0);
}
