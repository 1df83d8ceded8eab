/*
 * Adds dirty and invalid flags, an asynchronous Save and a synchronous Undo to a view model. The
 * new Parent narrows the inherited parent to a persistable list.
 */
using DorneBex.Mvvm.ViewModel;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Setup
{
    public interface IPersistableSetupItem : IViewModel, IParentedSettingPanelItem
    {
        bool IsDirty { get; }
        bool IsInvalid { get; }
        new IPersistableSetupList? Parent { get; }
        Task Save();
        void Undo();
    }
}
