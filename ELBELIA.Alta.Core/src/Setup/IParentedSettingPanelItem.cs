/*
 * Gives a setting panel item a link to its parent item, which may be null.
 */
namespace ELBELIA.Alta.Setup
{
    public interface IParentedSettingPanelItem
    {
        public ISettingPanelItem? Parent { get; }
    }
}
