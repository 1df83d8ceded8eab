/*
 * A persistable item that children report to: each child is added to, and removed from, a dirty
 * set and an invalid set through paired calls.
 */
namespace ELBELIA.Alta.Setup
{
    public interface IPersistableSetupList : IPersistableSetupItem
    {
        void AddDirtyChild(IPersistableSetupItem child);
        void AddInvalidChild(IPersistableSetupItem child);
        void RemoveDirtyChild(IPersistableSetupItem child);
        void RemoveInvalidChild(IPersistableSetupItem child);
    }
}
