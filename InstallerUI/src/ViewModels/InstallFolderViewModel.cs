/*
 * Lets the user edit the installation folder. The folder starts from the installer's value. It is
 * checked by Required and by ValidateInstallFolder, which accepts any path that Path.GetFullPath
 * can resolve. The generated property validates on every set and refreshes GoNextCommand, so Next
 * is enabled only while there are no errors. GoNext writes the folder back to the installer before
 * navigating.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading.Tasks;
using InstallerUI.Engine;
using InstallerUI.Messaging;
using InstallerUI.Properties;
using DorneBex.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace InstallerUI.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class InstallFolderViewModel : InstallViewModelBase<InstallFolderMessage>
{
    private readonly MirusInstaller _installer;

    public InstallFolderViewModel(MirusInstaller installer, IInstallationNavigator installationNavigator, ILoggerFactory loggerFactory) : base("InstallDirectory", installationNavigator, loggerFactory)
    {
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        // The value is set through the generated property, so the starting value is validated like
        // a typed one.
        InstallFolder = _installer.InstallFolder;
    }

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required]
    [CustomValidation(typeof(InstallFolderViewModel), nameof(ValidateInstallFolder))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string _installFolder;

    public string? Error { get { return null; } }

    /// <summary>
    /// The name argument is ignored; the check reads InstallFolder from the validated instance. An
    /// empty string makes GetFullPath throw ArgumentException and fails here as well as on
    /// Required. Exception types other than the two caught ones are not handled here.
    /// </summary>
    public static ValidationResult? ValidateInstallFolder(string name, ValidationContext validationContext)
    {

        InstallFolderViewModel? viewModel = (InstallFolderViewModel)validationContext.ObjectInstance;

        try
        {
            Path.GetFullPath(viewModel.InstallFolder);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) 
        {
            return new ValidationResult(Resources.InvalidPathErrorMessage);
        }

        return ValidationResult.Success;
    }

    protected override bool CanGoNext()
    {
        return !HasErrors;
    }

    protected override Task GoNext()
    {
        // The folder is written before base navigation so the next steps see it.
        _installer.InstallFolder = InstallFolder;

        return base.GoNext();
    }
}
