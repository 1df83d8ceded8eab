/*
 * Chooses manual or automatic cloud sync; each Display attribute names Resource keys, so the shown
 * name and description come from localized resources.
 */
using System.ComponentModel.DataAnnotations;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta
{
    public enum CloudSyncBehavior
    {
        [Display(ResourceType = typeof(Resource), Name = nameof(Resource.CloudSyncBehavior_Manual_Name),
            Description = nameof(Resource.CloudSyncBehavior_Manual_Description))]
        Manual,
        [Display(ResourceType = typeof(Resource), Name = nameof(Resource.CloudSyncBehavior_Automatic_Name),
            Description = nameof(Resource.CloudSyncBehavior_Automatic_Description))]
        Automatic,
    }
}
