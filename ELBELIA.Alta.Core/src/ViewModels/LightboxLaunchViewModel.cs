/*
 * Backs a launch tile with a fixed title, description and icon and a button caption that can be
 * changed later. Its command shows the screen-change message given at construction, and it logs
 * and reports any failure to the user.
 */
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Properties;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels;

public partial class LightboxLaunchViewModel : ViewModelBase
{
    // Fields
    private readonly ScreenChangeMessage _screenChangeMessage;

    public LightboxLaunchViewModel(string title, string description, string buttonText,
        ScreenChangeMessage screenChangeMessage, ILogger<LightboxLaunchViewModel> logger,
        ButtonIcons icon = ButtonIcons.None)
        : base(logger)
    {
        Title = title;
        Description = description;
        LaunchMessage = buttonText;
        _screenChangeMessage = screenChangeMessage;
        Icon = icon;
    }

    #region Bindable Properties

    public string Description { get; }
    public ButtonIcons Icon { get; }
    public string LaunchMessage { get; set; }
    public string Title { get; }

    #endregion

    #region Commands

    /// <summary>
    /// The generator turns this into LaunchCommand, so the view binds to that command and not to
    /// the method.
    /// </summary>
    [RelayCommand]
    private async Task Launch()
    {
        try
        {
            await _screenChangeMessage.Show();
        }
        catch (Exception e)
        {
            // The exception is logged before the notification, so the details are kept even if the
            // notification itself fails.
            Logger.LogError(e);
            await UserNotification.ShowError(Resource.AnErrorOccurredWhileLoadingTheToolbox_LightboxLaunchViewModel_Launch,
                Resource.TheToolboxFailedToLoad_LightboxLaunchViewModel_Launch);
        }
    }

    #endregion
}
