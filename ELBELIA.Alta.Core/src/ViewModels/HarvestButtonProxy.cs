/*
 * Wraps one HarvestButton for binding and exposes a generated ClickCommand, whose availability
 * depends on the button's own command and on the manager's other buttons. Changes on the wrapped
 * button are relayed as a single Requery event. Disposing detaches those handlers and clears both
 * references.
 */
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Plugins;
using DorneBex.Mvvm.ViewModel;
using System.Windows.Input;

namespace ELBELIA.Alta.ViewModels;

public sealed partial class HarvestButtonProxy : ViewModelBase
{
    private IHarvestScreenManager _manager;

    public HarvestButtonProxy(IHarvestScreenManager manager, HarvestButton button)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        Button = button ?? throw new ArgumentNullException(nameof(button));

        Button.PropertyChanged += WhenButtonPropertyChanged;
        Button.Command.CanExecuteChanged += WhenButtonCommandCanExecuteChanged;
    }

    public HarvestButton Button { get; private set; }

    public int SortOrder => Button.SortOrder;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (Button is not null)
        {
            Button.PropertyChanged -= WhenButtonPropertyChanged;
            Button.Command.CanExecuteChanged -= WhenButtonCommandCanExecuteChanged;
        }

        _manager = null;
        Button = null;
    }

    internal event EventHandler Requery;

    private bool CanClick()
    {
        // After disposal both references are null, so clicking stays disabled.
        if (_manager is null || Button is null) return false;
        if (Button?.Command?.CanExecute(null) != true) return false;
        // A missing Buttons list counts as empty and null entries are skipped.
        var buttons = _manager?.Buttons?.Where(button => button is not null) ?? Array.Empty<HarvestButton>();
        foreach (var button in buttons)
        {
            if (button.Equals(Button) && !button.Command.CanExecute(null)) return false;
            // A selected exclusive button locks out every other proxy: with A exclusive and
            // selected, B's proxy returns false while A's own proxy passes by reference.
            if (button is { IsExclusiveSelection: true, IsSelected: true } && !ReferenceEquals(button, Button)) return false;
        }
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanClick))]
    private Task Click() => Button.Command.ExecuteAsync();

    /// <summary>
    /// This only raises Requery and does not notify ClickCommand's CanExecuteChanged itself.
    /// </summary>
    private void WhenButtonCommandCanExecuteChanged(object sender, EventArgs e) => Requery?.Invoke(this, EventArgs.Empty);

    private void WhenButtonPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) => Requery?.Invoke(this, EventArgs.Empty);
}
