// Stand-in for ControlzEx's WindowChromeWindow: a plain WPF window that keeps the system title bar and border.
using System.Windows;

namespace ControlzEx;

public class WindowChromeWindow : Window
{
}
