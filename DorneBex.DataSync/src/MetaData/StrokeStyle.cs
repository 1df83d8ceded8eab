/*
 * Four line stroke patterns; Solid is zero, so an unset value is Solid.
 */
namespace DorneBex.DataSync.MetaData;

public enum StrokeStyle
{
    Solid,
    Dashed,
    Dotted,
    DotDash
}
