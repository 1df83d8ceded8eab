global using static ELBELIA.ConditionalActionPlugin.ConditionVariables;
using ELBELIA.ConditionalActionPlugin.Properties;

namespace ELBELIA.ConditionalActionPlugin;

/// <summary>
/// Values are fixed explicitly, so stored rules that hold these integers keep meaning the same
/// variable.
/// </summary>
public enum ConditionVariables {
    Weight = 0,
    Moisture = 1,
    TestWeight = 2,
    ID1 = 3,
    ID2 = 4,
    ID3 = 5,
    IsFlush = 6,
    CycleCount = 7,
    // Named by the evaluation point and designer checks; a condition evaluates none of these.
    PlotCount = 8,
    CompletedCycleCount = 9,
    PendingCycleCompleteWeight = 10,
    PendingPlotCompleteWeight = 11,
    PreExperiment = 12,
    PostExperiment = 13
}
