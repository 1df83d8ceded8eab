using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Off.xaml
    /// </summary>
    public partial class Off : UserControl
    {
        public Off()
        {
            // InitializeComponent loads the vector drawing from Off.xaml; removing it leaves the
            // control empty.
            InitializeComponent();
        }
    }
}
