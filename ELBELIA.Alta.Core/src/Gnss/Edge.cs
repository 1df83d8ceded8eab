/*
 * Names four sides: left, right, top and bottom.
 */
namespace ELBELIA.Alta.Gnss
{
    public enum Edge
    {
        Left,
        Right,
        Top,
        Bottom
    }
}
