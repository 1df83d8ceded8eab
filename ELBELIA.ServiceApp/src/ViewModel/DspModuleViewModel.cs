using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Devices.VCG;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ELBELIA.ServiceApp.ViewModel;

/// <summary>
/// Represents the base view model for a DSP module.
/// </summary>
public partial class DspModuleViewModel : ModuleViewModel
{
    private bool _hasRefreshed = false;

    /// <summary>
    /// Instantiates a new instance of the <see cref="DspModuleViewModel"/> class.
    /// </summary>
    /// <param name="moduleInterface">The DSP module interface.</param>
    /// <param name="loggerFactory">The logger factory.</param>
    public DspModuleViewModel(IDspInterface moduleInterface, ILoggerFactory loggerFactory)
        : base(moduleInterface, loggerFactory)
    {
        // Each setting starts from a placeholder default until the first refresh replaces it with
        // the device's value through UpdateSaved.
        GrainGageTypeViewModel = RegisterSettingViewModel(new EnumInputViewModel<GrainGageType>("GrainGage Type", GrainGageType.Unknown));
        ModuleCoefficientsViewModel = RegisterSettingViewModel(new ModuleCoefficientsInputViewModel("Module Coefficients", ModuleCoefficients.Default));
        ChassisCoefficientsViewModel = RegisterSettingViewModel(new ChassisCoefficientsInputViewModel("Chassis Coefficients", ChassisCoefficients.Default));
        Module = moduleInterface;
    }

    /// <summary>
    /// Gets the chassis' calibration coefficients.
    /// </summary>
    public ChassisCoefficients ChassisCoefficients
    {
        get => ChassisCoefficientsViewModel.Value;
        set => ChassisCoefficientsViewModel.UpdateSaved(value);
    }

    /// <summary>
    /// Gets the view model that handles input for chassis coefficients.
    /// </summary>
    public ChassisCoefficientsInputViewModel ChassisCoefficientsViewModel { get; }

    /// <summary>
    /// Gets the grain gage type.
    /// </summary>
    public GrainGageType GrainGageType
    {
        get => GrainGageTypeViewModel.Value;
        set => GrainGageTypeViewModel.UpdateSaved(value);
    }

    /// <summary>
    /// Gets the view model that handles input for the grain gage type.
    /// </summary>
    public EnumInputViewModel<GrainGageType> GrainGageTypeViewModel { get; }

    /// <summary>
    /// Gets the DSP module interface.
    /// </summary>
    public IDspInterface Module { get; }

    /// <summary>
    /// Gets the module coefficients.
    /// </summary>
    public ModuleCoefficients ModuleCoefficients
    {
        get => ModuleCoefficientsViewModel.Value;
        set => ModuleCoefficientsViewModel.UpdateSaved(value);
    }

    /// <summary>
    /// Gets the view model that handles input for module coefficients.
    /// </summary>
    public ModuleCoefficientsInputViewModel ModuleCoefficientsViewModel { get; }

    /// <summary>
    /// Fires when the view goes through initialization.
    /// </summary>
    /// <returns><see langword="await"/> for completion.</returns>
    public override async Task OnLoad()
    {
        await base.OnLoad()
                  .ConfigureAwait(false);

        // Only the first load triggers a refresh, so returning to the view keeps unsaved edits
        // instead of overwriting them with device values.
        if (!_hasRefreshed)
        {
            await ExecuteRefresh(false)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Performs the refresh while in interface mode.
    /// </summary>
    /// <returns><see langword="await"/> for completion.</returns>
    protected override async Task Refresh(bool full)
    {
        await base.Refresh(full)
                  .ConfigureAwait(false);

        // In the boot loader the settings are not read, so the view models keep their previous or
        // default values.
        if (!InBootLoader)
        {
            // Each setter calls UpdateSaved, so the device value becomes both the shown and the
            // saved value and HasChanges drops to false.
            ChassisCoefficients = await Module.RetrieveChassisCoefficients()
                                              .ConfigureAwait(false);
            ModuleCoefficients = await Module.RetrieveModuleCoefficients()
                                             .ConfigureAwait(false);
            GrainGageType = await Module.RetrieveGrainGageType()
                                        .ConfigureAwait(false);
        }

        // Set even when the settings were skipped in the boot loader, so a later OnLoad will not
        // retry the refresh.
        _hasRefreshed = true;
    }

    /// <summary>
    /// Performs the save while in interface mode.
    /// </summary>
    /// <returns><see langword="await"/> for completion.</returns>
    protected override async Task Save()
    {
        await base.Save();

        // Only settings that differ from their saved value are written to the module; unchanged
        // ones cost no device call.
        if (GrainGageTypeViewModel.HasChanges)
        {
            await Module.SetGrainGageType(GrainGageType);
            // UpdateSaved runs only after the store call returns, so if that call throws, this
            // setting and any later ones still report changes.
            GrainGageTypeViewModel.UpdateSaved();
        }
        if (ChassisCoefficientsViewModel.HasChanges)
        {
            await Module.StoreChassisCoefficients(ChassisCoefficients);
            ChassisCoefficientsViewModel.UpdateSaved();
        }
        if (ModuleCoefficientsViewModel.HasChanges)
        {
            await Module.StoreModuleCoefficients(ModuleCoefficients);
            ModuleCoefficientsViewModel.UpdateSaved();
        }
    }

    /// <summary>
    /// Asks for user input, then backups all settings to XML.
    /// </summary>
    /// <returns><see langword="await"/> for completion.</returns>
    [RelayCommand]
    private Task BackupSettings()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "XML Files|*.xml|All Files|*.*"
        };
        var dialogResult = dialog.ShowDialog();

        // ShowDialog returns null or false when the user cancels; then nothing is written and no
        // file is created.
        return (dialogResult.HasValue && dialogResult.GetValueOrDefault())
             ? PerformIo("Failed to backup settings.", async () =>
               {
                   // FileMode.Create truncates an existing file, so a backup over an old file
                   // replaces its whole contents.
                   using var stream = File.Open(dialog.FileName, FileMode.Create);

                   await Module.BackupSettings(stream);
               })
             : Task.CompletedTask;
    }

    /// <summary>
    /// Performs a factory reset.
    /// </summary>
    /// <returns><see langword="await"/> for completion.</returns>
    [RelayCommand]
    private Task FactoryReset() => PerformIo("Failed to perform factory reset.", Module.FactoryReset);

    /// <summary>
    /// Asks for user input, then restores all settings from XML.
    /// </summary>
    /// <returns><see langword="await"/> for completion.</returns>
    [RelayCommand]
    private async Task RestoreSettings()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "XML Files|*.xml|All Files|*.*"
        };
        var dialogResult = dialog.ShowDialog();

        if (dialogResult is null || dialogResult == false)
        {
            return;
        }

        // The file is opened only inside PerformIo, so a missing or locked file is handled with
        // the failure message.
        await PerformIo("Failed to restore settings.", async () =>
        {
            await using var stream = File.Open(dialog.FileName, FileMode.Open);
            await Module.RestoreSettings(stream);
        });
    }
}
