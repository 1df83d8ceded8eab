/*
 * Holds the name and icon shown for a settings provider's panel, filled either from a provider or
 * from a given display name and image path.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.Setup;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Setup;

public sealed partial class SettingsProviderViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _displayName;

    [ObservableProperty]
    private object _icon;

    public void OnCreateView(ISettingPanelProvider provider)
    {
        DisplayName = provider.DisplayName;
        // Ordered providers supply Icon; if that is null, or the provider is not ordered, the
        // image path string is used instead.
        Icon = (provider as IOrderedSettingPanelProvider)?.Icon ?? provider.ImagePath;
    }

    public void OnCreateView(string displayName, string imagePath)
    {
        DisplayName = displayName;
        Icon = imagePath;
    }
}
