using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for New.xaml
    /// </summary>
    public partial class New : UserControl
    {
        public New()
        {
            // InitializeComponent loads the vector drawing from New.xaml; removing it leaves the
            // control empty.
            InitializeComponent();
        }
    }
}
