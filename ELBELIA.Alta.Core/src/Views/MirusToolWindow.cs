/*
 * Window subclass whose static constructor makes WPF look up its default style under its own type
 * key.
 */
using System.Windows;
using DorneBex.Wpf;

namespace ELBELIA.Alta.Views
{
	public class MirusToolWindow : MirusWindow
	{
		static MirusToolWindow()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof (MirusToolWindow),
				new FrameworkPropertyMetadata(typeof (MirusToolWindow)));
		}

		public MirusToolWindow()
		{
		}
	}
}
