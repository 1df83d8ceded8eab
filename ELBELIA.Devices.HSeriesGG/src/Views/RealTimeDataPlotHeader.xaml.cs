/*
 * Code-behind for the real-time data plot header control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ELBELIA.Devices.HSeriesGG.Views;

public partial class RealTimeDataPlotHeader : UserControl
{
	public RealTimeDataPlotHeader()
	{
		InitializeComponent();
	}
}
