/*
 * Drives a setup screen: it lists settings and buttons and tracks the selected item. Items are
 * selected by command or by method. It reacts to being selected under a parent list and to back
 * navigation. The generic form narrows settings, the selection and SelectItem to T with new
 * members. Implementers of both forms must therefore supply the untyped and typed versions, one of
 * them as an explicit interface implementation.
 */
using DorneBex.Mvvm;
using DorneBex.Wpf.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ELBELIA.Alta.Setup
{
    public interface ISetupViewModel
    {
        ICommand SelectItemCommand { get; }

        IEnumerable<IconButtonViewModel> Buttons { get; }

        ISettingPanelItem? SelectedItem { get; }

        IEnumerable<ISettingPanelItem> Settings { get; }

        string Title { get; }

        string SubTitle { get; }

        Task OnSelected(IPersistableSetupList parent);

        Task SelectItem(ISettingPanelItem item);

        Task OnNavigateBack(BackNavigationArgs args);
    }

    public interface ISetupViewModel<T> : ISetupViewModel
        where T : ISettingPanelItem
    {
        new T? SelectedItem { get; }

        new IEnumerable<T> Settings { get; }

        new Task SelectItem(T item);
    }
}
