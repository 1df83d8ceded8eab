/*
 * Sequential and serpentine layouts; each Display attribute names the Resource key for its
 * description text.
 */
using ELBELIA.Alta.Properties;
using System.ComponentModel.DataAnnotations;

namespace ELBELIA.Alta.Navigation;

public enum LayoutPattern
{
    [Display(Description = nameof(Resource.Sequential), ResourceType = typeof(Resource))]
    Sequential,

    [Display(Description = nameof(Resource.Serpentine), ResourceType = typeof(Resource))]
    Serpentine
}
