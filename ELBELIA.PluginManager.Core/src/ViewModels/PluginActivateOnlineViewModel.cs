/*
 * Collects a pair of six-character serials for an online plugin unlock and returns them as the
 * message's result when the screen is accepted. The first serial is prefilled from the incoming
 * message when it has one. Validation runs when the screen appears and on every edit, and it
 * enables or disables the accept command.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.PluginManager.ViewModels;

[Injectable(InjectAs.Transient)]
public sealed partial class PluginActivateOnlineViewModel : ScreenViewModel<PluginActivateOnlineMessage>
{
    [ObservableProperty]
    private bool _hasMirusSerial;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    [Required]
    [Length(6, 6)]
    private string _mirusSerial;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    [Required]
    [Length(6, 6)]
    private string _pluginSerial;

    public override async Task OnAppeared(PluginActivateOnlineMessage message)
    {
        await base.OnAppeared(message);

        if (!string.IsNullOrEmpty(message.MirusSerial))
        {
            MirusSerial = message.MirusSerial;
            HasMirusSerial = true;
        }

        // Validates at once, so empty required fields make HasErrors true and Accept starts out
        // disabled.
        ValidateAllProperties();
    }

    [RelayCommand(CanExecute = nameof(CanAccept))]
    private Task Accept() =>
        Message.TryHide(m => m.Result = new PluginOnlineUnlockComponents(
            MirusSerial, PluginSerial));

    private bool CanAccept() => !HasErrors;

    [RelayCommand]
    private Task Cancel() => Message.TryHide();
}
