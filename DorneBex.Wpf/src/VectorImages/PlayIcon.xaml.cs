using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for PlayIcon.xaml
    /// </summary>
    public partial class PlayIcon : UserControl
    {
        public PlayIcon()
        {
            // InitializeComponent loads the vector drawing from PlayIcon.xaml; removing it leaves
            // the control empty.
            InitializeComponent();
        }
    }
}
