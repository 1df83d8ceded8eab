using System.Windows.Controls;

namespace ELBELIA.Devices.HSeriesGG.Views;

/// <summary>
/// Interaction logic for CycleDataCycleNumberCell.xaml
/// </summary>
public partial class CycleDataCycleNumberCell : UserControl
{
    /// <summary>
    /// Has no code-behind logic; everything it shows comes from its XAML.
    /// </summary>
    public CycleDataCycleNumberCell()
    {
        InitializeComponent();
    }
}
