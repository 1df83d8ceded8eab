/*
 * Code-behind that only loads the banner layout defined in XAML.
 */
using System.Windows.Controls;

namespace DorneBex.Wpf.Views;

public partial class BannerView : UserControl
{
	public BannerView()
	{
		InitializeComponent();
	}
}
