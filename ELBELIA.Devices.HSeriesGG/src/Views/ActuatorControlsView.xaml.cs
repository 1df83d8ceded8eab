/*
 * Code-behind for the actuator controls user control, tied to its view model type through the
 * AutoView attribute and the IView interface; the constructor only loads the XAML.
 */
using System.Windows.Controls;
using ELBELIA.Devices.HSeriesGG.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;

namespace ELBELIA.Devices.HSeriesGG.Views;

/// <summary>
/// Interaction logic for ActuatorControlsView.xaml
/// </summary>
[AutoView(typeof(ActuatorControlsViewModel))]
public partial class ActuatorControlsView : UserControl, IView<ActuatorControlsViewModel>
{
    public ActuatorControlsView()
    {
        InitializeComponent();
    }
}
