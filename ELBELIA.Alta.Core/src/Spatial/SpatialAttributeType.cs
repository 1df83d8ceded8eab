/*
 * Kinds of spatial attribute; Identifier is 0 and the default, Unknown is the last member.
 */
using DorneBex.Wpf.ViewModels;

namespace ELBELIA.Alta.Spatial
{
    public enum SpatialAttributeType
    {
        Identifier,
        Trait,
        Statistic,
        Unknown
    }
}
