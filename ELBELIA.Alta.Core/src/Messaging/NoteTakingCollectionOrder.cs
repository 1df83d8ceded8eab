/*
 * Chooses whether note taking goes plot first or trait first, with explicit values.
 */
using ELBELIA.Alta.Map;
using System.Collections.Immutable;

namespace ELBELIA.Alta.Messaging;

public enum NoteTakingCollectionOrder
{
    PlotFirst = 0,

    TraitFirst = 1
}
