using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Navigation;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Plugins;
public abstract partial class HarvestButton : IconButtonViewModel
{
    /// <summary>
    /// Backs CanRightClick; the generated property raises change notification.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RightClickCommand))]
    private bool _isRightClickable;

    protected HarvestButton(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
    }

    public int SortOrder { get; protected set; }

    /// <summary>
    /// Tells the system if this button allows multiple selections or not.
    /// </summary>
    public abstract bool IsExclusiveSelection { get; }
    /// <summary>
    /// Tells the system if the Harvest Screen Requester is hosted by this button.
    /// </summary>
    public abstract bool IsHarvestScreenRequester { get; }
    public abstract string Name { get; }
    /// <summary>
    /// Changing IsRightClickable refreshes the command's CanExecute state.
    /// </summary>
    public virtual bool CanRightClick() => IsRightClickable;

    /// <summary>
    /// Generates OnRightClickCommand, which is enabled only while CanRightClick returns true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRightClick))]
    public virtual void OnRightClick()
    {
    }
}
