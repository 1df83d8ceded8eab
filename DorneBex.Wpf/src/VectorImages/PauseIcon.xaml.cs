using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for PauseIcon.xaml
    /// </summary>
    public partial class PauseIcon : UserControl
    {
        public PauseIcon()
        {
            // InitializeComponent loads the vector drawing from PauseIcon.xaml; removing it leaves
            // the control empty.
            InitializeComponent();
        }
    }
}
