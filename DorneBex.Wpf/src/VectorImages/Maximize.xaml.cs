using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Maximize.xaml
    /// </summary>
    public partial class Maximize : UserControl
    {
        public Maximize()
        {
            // InitializeComponent loads the vector drawing from Maximize.xaml; removing it leaves
            // the control empty.
            InitializeComponent();
        }
    }
}
