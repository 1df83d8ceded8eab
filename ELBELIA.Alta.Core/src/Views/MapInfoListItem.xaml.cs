using System.Windows;
using System.Windows.Controls;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views;

/// <summary>
/// Interaction logic for MapInfoListItem.xaml
/// </summary>
public partial class MapInfoListItem : UserControl
{

	#region Constructor

	/// <summary>
	///     Default constructor initializes the UI components.
	/// </summary>
	public MapInfoListItem( )
	{
		// InitializeComponent loads the XAML, so named elements exist only after it runs.
		InitializeComponent( );
	}

	#endregion Constructor
}
