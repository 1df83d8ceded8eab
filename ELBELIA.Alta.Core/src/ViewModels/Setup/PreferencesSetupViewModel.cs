using DorneBex.Mvvm;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Setup;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

/// <summary>
/// The Preferences setup screen: the low-disk-space settings, the one preference the project holds.
/// Their view is a type argument, as the wrapper's is, so the composition names it.
/// </summary>
public sealed class PreferencesSetupViewModel<TLowDiskSpaceSettingsView> : SetupViewModel
    where TLowDiskSpaceSettingsView : IView, new()
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;

    public PreferencesSetupViewModel(IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        _loggerFactory = loggerFactory;
    }

    public override string Title => Resource.Preferences;

    protected override IReadOnlyList<ISettingPanelItem> CreateSettings(IPersistableSetupList parent) =>
    [
        new PreferenceSetupItemWrapper<TLowDiskSpaceSettingsView, LowDiskSpaceSettingsViewModel>(Resource.LowDiskSpaceSettings, parent, _viewFactory, _viewModelLocator, _loggerFactory),
    ];
}
