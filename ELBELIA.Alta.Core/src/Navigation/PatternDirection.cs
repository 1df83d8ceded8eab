/*
 * Horizontal and vertical directions; each Display attribute names the Resource key for its
 * description text.
 */
using ELBELIA.Alta.Properties;
using System.ComponentModel.DataAnnotations;

namespace ELBELIA.Alta.Navigation;

public enum PatternDirection
{
    [Display(Description = nameof(Resource.Horizontal), ResourceType = typeof(Resource))]
    Horizontal,

    [Display(Description = nameof(Resource.Vertical), ResourceType = typeof(Resource))]
    Vertical
}
