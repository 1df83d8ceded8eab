/*
 * Holds one editable pick-list string, and its generated RemoveCommand asks the manager passed at
 * construction to remove this entry.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

public sealed partial class PickListValueViewModel : ViewModelBase
{
    private readonly IPickListManager _parent;

    public PickListValueViewModel(string value, IPickListManager parent)
    {
        Value = value;
        _parent = parent;
    }

    public string Value { get; set; }

    [RelayCommand]
    private void Remove()
    {
        _parent.RemovePickListItem(this);
    }
}
