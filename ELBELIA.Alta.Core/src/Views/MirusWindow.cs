/*
 * MaterialWindow subclass that makes WPF resolve its default style by its own type key.
 */
using System.Windows;
using DorneBex.Wpf;

namespace ELBELIA.Alta.Views
{
	public class MirusWindow : MaterialWindow
	{
		static MirusWindow()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof (MirusWindow),
				new FrameworkPropertyMetadata(typeof (MirusWindow)));
		}

		public MirusWindow()
		{
		}
	}
}
