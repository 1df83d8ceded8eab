/*
 * Tells a range position apart from a row position.
 */
namespace ELBELIA.Alta.Map;

public enum PlotPositionType
{
    Range,

    Row
}
