/*
 * Three map layouts with explicit integer values; each Display attribute names the Resource key
 * that holds its description text.
 */
using ELBELIA.Alta.Properties;
using System.ComponentModel.DataAnnotations;

namespace ELBELIA.Alta.Map;

public enum MapType
{
    [Display(Description = nameof(Resource.RangeSpaceRow), ResourceType = typeof(Resource))]
    RangeRow = 0,

    [Display(Description = nameof(Resource.FourRow), ResourceType = typeof(Resource))]
    FourRow = 1,

    [Display(Description = nameof(Resource.StdPlotId), ResourceType = typeof(Resource))]
    PlotId = 2
}
