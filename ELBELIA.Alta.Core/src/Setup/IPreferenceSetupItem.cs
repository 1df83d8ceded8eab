/*
 * A persistable setup item that receives its parent list through OnCreate.
 */
namespace ELBELIA.Alta.Setup
{
    public interface IPreferenceSetupItem : IPersistableSetupItem
    {
        void OnCreate(IPersistableSetupList parent);
    }
}
