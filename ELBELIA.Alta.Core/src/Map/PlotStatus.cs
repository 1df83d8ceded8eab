/*
 * Four plot states: active, non-active, filler, and fill with data.
 */
namespace ELBELIA.Alta.Map;

public enum PlotStatus
{
    Active,

    NonActive,

    Filler,

    FillWithData
}
