/*
 * Backs the local activation dialog by splitting the incoming registration number into four fields
 * and collecting two unlock codes and a serial number under length validation. On Accept it writes
 * these values to the message's Result. Every field change revalidates and re-queries
 * AcceptCommand, so the command is enabled only while HasErrors is false.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using static ELBELIA.PluginManager.Core.Properties.Resources;

namespace ELBELIA.PluginManager.ViewModels;

[Injectable(InjectAs.Transient)]
public sealed partial class PluginActivateLocalViewModel : ScreenViewModel<PluginActivateLocalMessage>
{
    /// <summary>
    /// Each generated property is validated on set; Required with Length(4, 4) accepts exactly four
    /// characters, and a change re-evaluates CanAccept.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required]
    [Length(4, 4)]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    private string? _registrationCode1;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required]
    [Length(4, 4)]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    private string? _registrationCode2;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required]
    [Length(4, 4)]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    private string? _registrationCode3;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required]
    [Length(4, 4)]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    private string? _registrationCode4;

    /// <summary>
    /// The serial number must be exactly six characters, unlike the four-character code fields.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required]
    [Length(6, 6)]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    private string? _serialNumber;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required]
    [Length(4, 4)]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    private string? _unlockCode1;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required]
    [Length(4, 4)]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    private string? _unlockCode2;

    public override async Task OnAppeared(PluginActivateLocalMessage message)
    {
        await base.OnAppeared(message);

        // A blank value or one shorter than 16 characters leaves the fields as they are and skips
        // validation; for a 20-character number only characters 0 to 15 are used.
        if (string.IsNullOrWhiteSpace(message.RegistrationNumber) || message.RegistrationNumber.Length < 16)
        {
            return;
        }

        RegistrationCode1 = message.RegistrationNumber.AsSpan()[0..4].ToString();
        RegistrationCode2 = message.RegistrationNumber.AsSpan()[4..8].ToString();
        RegistrationCode3 = message.RegistrationNumber.AsSpan()[8..12].ToString();
        RegistrationCode4 = message.RegistrationNumber.AsSpan()[12..16].ToString();

        // Validates all seven properties, so the still-empty unlock codes and serial number report
        // errors and Accept starts disabled.
        ValidateAllProperties();
    }

    [RelayCommand(CanExecute = nameof(CanAccept))]
    private Task Accept()
    {
        // The callback builds the result, and the registration code parts are not included in it.
        return Message.TryHide(message =>
        {
            var components = new PluginLocalUnlockComponents(
                UnlockCode1!,
                UnlockCode2!,
                SerialNumber!);

            message.Result = components;
        });
    }

    private bool CanAccept()
    {
        return !this.HasErrors;
    }

    [RelayCommand]
    private Task Cancel()
    {
        // No callback is passed, so this path does not set Result.
        return Message.TryHide();
    }
}
