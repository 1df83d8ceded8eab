/*
 * Three sub-map kinds, each with an explicit integer value.
 */
namespace ELBELIA.Alta.Map;

public enum SubMapType
{
    RangeRow = 0,

    Trait = 1,

    Identifier = 2
}
