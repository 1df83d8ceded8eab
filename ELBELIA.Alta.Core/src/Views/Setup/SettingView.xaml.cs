using System.Windows.Controls;
using ELBELIA.Alta.ViewModels.Setup;
using DorneBex.Core;
using DorneBex.Wpf;

namespace ELBELIA.Alta.Views.Setup;

[AutoView(typeof(DeviceSettingViewModel))]
public partial class SettingView : IWinView<DeviceSettingViewModel>
{
    /// <summary>
    /// Its XAML renders DeviceSettingViewModel as accent bar plus name.
    /// </summary>
    public SettingView()
        => InitializeComponent();
}
