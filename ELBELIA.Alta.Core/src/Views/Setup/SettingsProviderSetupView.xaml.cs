using System.Windows;
using System.Windows.Controls;
using ELBELIA.Alta.ViewModels.Setup;
using DorneBex.Core;
using DorneBex.Wpf;
using ELBELIA.Devices;

namespace ELBELIA.Alta.Views.Setup;

[AutoView(typeof(SettingsProviderViewModel))]
public partial class SettingsProviderSetupView : IWinView<SettingsProviderViewModel>
{
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the SettingsProviderSetupView class.
    /// </summary>
    public SettingsProviderSetupView()
        => InitializeComponent();
    #endregion // Constructors
}
